/*
 * Installs, updates and removes the server on Windows. Ausfuehren runs a fixed sequence. It stops
 * old processes and the service, extracts the embedded package and provides Node.js and,
 * optionally, ffmpeg. It then sets folder rights, saves the configuration and registers autostart,
 * the service, the firewall rule, shortcuts and the uninstall entry. Last, it launches the program
 * and polls its status endpoint. Progress goes to the schritt callback as rising percentages from
 * 5 to 100, and text goes to log. Entfernen reverses the Windows registrations, keeps the data
 * folder and deletes the program folder through a delayed cmd. Befehl is the shared runner for
 * every external tool.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.ServiceProcess;
using Microsoft.Win32;
using static BelraVik.Programm;

namespace BelraVik;

/// <summary>Richtet den Server ein: alle Dateien, Node.js, Freigabe, Start und Deinstallation.</summary>
internal static class Installieren
{
    /// <summary>
    /// Choices gathered before setup. Any Modus other than "dienst" is treated as login mode both
    /// for folder rights and for the saved configuration.
    /// </summary>
    public sealed class Wunsch
    {
        public string? Ordner { get; set; }
        public int Port { get; set; } = 8420;
        public string Modus { get; set; } = "anmeldung";
        public bool Firewall { get; set; } = true;
        public bool Ffmpeg { get; set; } = true;
        public bool Verknuepfungen { get; set; } = true;
    }

    /// <summary>Node.js-Version, die bei Bedarf geladen wird.</summary>
    public const string NodeVersion = "22.12.0";
    /// <summary>
    /// Builds the download address of the official Windows x64 zip for NodeVersion, so changing
    /// that constant alone switches the downloaded runtime.
    /// </summary>
    private static string NodeUrl => "https://nodejs.org/dist/v" + NodeVersion + "/node-v" + NodeVersion + "-win-x64.zip";
    private const string FfmpegUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    /// <summary>Ist der Port frei? LANVEDOR Media läuft bereits → nicht stören.</summary>
    public static bool PortFrei(int port, string? eigenerOrdner)
    {
        // Any failure while querying listeners or processes counts as free, so setup is never
        // blocked by the check itself.
        try
        {
            var belegt = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Any(e => e.Port == port);
            // The port is free when no active TCP listener uses it. When it is taken, the result
            // is still true if the listener may be one of our own node processes.
            if (!belegt) return true;
            // Läuft einer unserer eigenen Server (Node aus dem LANVEDOR-Ordner) → reicht.
            return System.Diagnostics.Process.GetProcessesByName("node").Any(p =>
            {
                // A node process counts as ours when its executable path starts with the given
                // folder. With a null folder the prefix "?" matches no ordinary path. Processes
                // whose module cannot be read, for example because access is denied, count as
                // foreign.
                try { return p.MainModule?.FileName?.StartsWith(eigenerOrdner ?? "?", StringComparison.OrdinalIgnoreCase) == true; }
                catch { return false; }
            });
        }
        catch { return true; }
    }

    // ---------------------------------------------------------------- Einrichtung

    public static async Task Ausfuehren(Wunsch w, Action<string> log, Action<int, string> schritt)
    {
        // Blank or missing Ordner falls back to Konfig.StandardOrdner, and surrounding whitespace
        // is trimmed from a given one.
        var ordner = string.IsNullOrWhiteSpace(w.Ordner) ? Konfig.StandardOrdner : w.Ordner.Trim();
        // Read before anything is stopped or overwritten, so Werkzeug can reuse node.exe and
        // ffmpeg.exe from an earlier install in another folder.
        var alt = Konfig.InstallierterOrdner(); // bisheriger Ordner (beim Aktualisieren) – dort holen wir Vorhandenes

        // 1) alte Version anhalten
        schritt(5, T("Alte Version anhalten", "Stopping old version"));
        // Runs before extraction because running executables and the node server would keep files
        // in the target folder locked against overwriting.
        AltesBeenden(log);

        // 2) Dateien rüberziehen – die Anwendungsdateien gehören dem Programm und dürfen
        //    jederzeit neu geschrieben werden (auch im Programme-Ordner). Die eigenen
        //    Einstellungen liegen außerhalb Programme und bleiben unberührt.
        schritt(15, T("Programmdateien kopieren", "Copying program files"));
        Directory.CreateDirectory(ordner);
        using (var zip = new ZipArchive(Programm.Ressource("paket.zip"), ZipArchiveMode.Read))
        {
            foreach (var eintrag in zip.Entries)
            {
                // Each entry is resolved to a full path. Entries whose result does not start with
                // the target folder are skipped, so names with ".." cannot write elsewhere.
                var ziel = Path.GetFullPath(Path.Combine(ordner, eintrag.FullName));
                if (!ziel.StartsWith(Path.GetFullPath(ordner), StringComparison.OrdinalIgnoreCase)) continue;
                // Directory entries have an empty Name and only create the folder. File entries
                // create their parent folder first and overwrite an existing file.
                if (string.IsNullOrEmpty(eintrag.Name))
                    Directory.CreateDirectory(ziel);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                    eintrag.ExtractToFile(ziel, true);
                }
            }
        }
        log(T("Server-Dateien kopiert nach ", "Server files copied to ") + ordner);
        // Dieses Programm unter den schönen Namen ablegen.
        var exe = Path.Combine(ordner, "BelraVik.exe");
        // Copies the running executable into the target folder under a fixed name, unless setup
        // already runs from exactly that file, because copying a file onto itself would fail.
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath!, exe, true);

        // 3) Node.js und ffmpeg bereitstellen
        schritt(30, "Node.js");
        // The progress callback maps 0–100 % of the Node.js step onto 30–55 with integer division.
        // For example, 50 % gives 30 + 1250 / 100 = 42.
        await Werkzeug(Path.Combine(ordner, "laufzeit", "node.exe"), alt == null ? null : Path.Combine(alt, "laufzeit", "node.exe"),
            NodeUrl, new[] { "node.exe" }, Path.Combine(ordner, "laufzeit"), log,
            p => schritt(30 + p * 25 / 100, "Node.js " + p + " %"));
        if (w.Ffmpeg)
        {
            schritt(55, "ffmpeg");
            // Same mapping onto 55–80. The zip supplies both ffmpeg.exe and ffprobe.exe, while the
            // presence check looks only at ffmpeg.exe.
            await Werkzeug(Path.Combine(ordner, "werkzeuge", "ffmpeg.exe"), alt == null ? null : Path.Combine(alt, "werkzeuge", "ffmpeg.exe"),
                FfmpegUrl, new[] { "ffmpeg.exe", "ffprobe.exe" }, Path.Combine(ordner, "werkzeuge"), log,
                p => schritt(55 + p * 25 / 100, "ffmpeg " + p + " %"));
        }

        // 4) Start einrichten (Anmeldung = immer im Hintergrund)
        schritt(82, T("Start einrichten", "Setting up start"));
        // The data folder is created before icacls runs, since icacls needs an existing path.
        Directory.CreateDirectory(Konfig.Datenordner);
        // Alle Benutzer dürfen im Datenordner ändern; im Anmeldemodus darf der angemeldete
        // Benutzer zusätzlich die Anwendungsdateien ändern. KEIN (OI)(CI)-Recht auf den
        // Programmordner selbst: dann würde es an alles darin vererbt.
        Befehl("icacls", $"\"{Konfig.Datenordner}\" /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q", null);
        // In service mode only the data folder rights are set, and the program folder keeps its
        // inherited rights.
        if (w.Modus != "dienst")
        {
            // Benutzer-SID – nie Anzeigenamen, die sind lokalisiert
            var benutzer = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            if (benutzer != null)
            {
                // Subfolders get inheritable modify rights (OI)(CI) and files at the top level get
                // plain modify rights. Missing entries are skipped, so the lists may name files
                // the package does not contain.
                foreach (var unter in new[] { "server", "web" })
                {
                    var dort = Path.Combine(ordner, unter);
                    if (Directory.Exists(dort))
                        Befehl("icacls", $"\"{dort}\" /grant *{benutzer}:(OI)(CI)M /T /C /Q", null);
                }
                foreach (var oben in new[] { "version.json", "LIESMICH.txt", "Was-ist-neu.txt", "Whats-new.txt",
                    "install-linux.sh", "start-windows.cmd" })
                {
                    var dort = Path.Combine(ordner, oben);
                    if (File.Exists(dort))
                        Befehl("icacls", $"\"{dort}\" /grant *{benutzer}:M /C /Q", null);
                }
                // Im Programmordner selbst neue Dateien anlegen dürfen
                Befehl("icacls", $"\"{ordner}\" /grant *{benutzer}:(WD) /C /Q", null);
            }
        }
        // The configuration is saved before the service is created and the program started, so
        // both read the chosen mode, port and folder.
        var k = new Konfig { Modus = w.Modus == "dienst" ? "dienst" : "anmeldung", Port = w.Port, Ordner = ordner, Version = Programm.Version };
        k.Speichern();

        // Start automatisch bei der Anmeldung: ein Eintrag im Run-Schlüssel mit --tray.
        using (var run = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")!)
            run.SetValue("BelraVik", "\"" + exe + "\" --tray");

        // einen vorhandenen Dienst weg – es darf nur einer laufen
        DienstEntfernen(log);
        // Existing service is always removed first because sc create fails when the name already
        // exists. In login mode this leaves no service.
        if (k.Modus == "dienst")
        {
            // The nested escaped quotes keep the executable path quoted inside binPath, so paths
            // with spaces work. "delayed-auto" starts the service shortly after boot.
            Befehl("sc.exe", $"create BelraVik binPath= \"\\\"{exe}\\\" --dienst\" start= delayed-auto DisplayName= \"BelraVik\"", log);
            Befehl("sc.exe", "description BelraVik \"LANVEDOR Media: Filme, Serien, Musik und Hörspiele im Heimnetz\"", log);
            // After a crash the service restarts after 5 s, 10 s and 60 s. The failure count
            // resets after 86400 seconds, that is one day.
            Befehl("sc.exe", "failure BelraVik reset= 86400 actions= restart/5000/restart/10000/restart/60000", log);
            Befehl("sc.exe", "start BelraVik", log);
        }

        // 5) Firewall-Freigabe
        if (w.Firewall)
        {
            schritt(88, T("Firewall-Freigabe (nur Heimnetz)", "Firewall rule (home network only)"));
            // Deletes any rule of the same name first, since netsh add would otherwise create a
            // second rule on every update.
            Befehl("netsh", "advfirewall firewall delete rule name=\"BelraVik\"", null);
            // Regel neu setzen: nur private und Domänennetze, öffentliche Netze bleiben außen vor.
            Befehl("netsh", $"advfirewall firewall add rule name=\"BelraVik\" dir=in action=allow protocol=TCP localport={w.Port} profile=private,domain", log);
        }

        // 6) Einträge für Windows (Startmenü, Programme)
        schritt(92, T("Startmenü und Deinstallation", "Start menu and uninstall"));
        // Failures here are only logged by Verknuepfungen and never stop setup.
        if (w.Verknuepfungen) Verknuepfungen(exe, log);

        // Eintrag unter Programme und Features
        using (var k2 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelraVik")!)
        {
            k2.SetValue("DisplayName", "BelraVik");
            k2.SetValue("DisplayVersion", Programm.Version);
            k2.SetValue("Publisher", "LANVEDOR Tools");
            k2.SetValue("DisplayIcon", exe);
            k2.SetValue("InstallLocation", ordner);
            k2.SetValue("UninstallString", "\"" + exe + "\" --entfernen");
            k2.SetValue("URLInfoAbout", "https://hersteller.example");
            k2.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k2.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is expected in kilobytes, so the byte total is divided by 1024. For
            // example, 52 428 800 bytes gives 51 200.
            k2.SetValue("EstimatedSize", (int)(OrdnerGroesse(ordner) / 1024), RegistryValueKind.DWord);
        }

        // 7) Alles an, loslegen
        schritt(96, T("LANVEDOR Media starten", "Starting LANVEDOR Media"));
        // Runs after the service has started, so in service mode the tray instance finds a server
        // already running.
        AlsBenutzerStarten(exe, "--tray", log);   // als der angemeldete Benutzer, nicht als Administrator

        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        try
        {
            // Stops at the first successful status reply. If none arrives, setup still reports 100
            // % and writes the log entry.
            for (int i = 0; i < 40; i++)                 // bis zu 40 Sekunden
            {
                try { if ((await http.GetAsync(k.Adresse + "/api/status")).IsSuccessStatusCode) { log(T("LANVEDOR Media läuft.", "LANVEDOR Media is running.")); break; } } catch { /* noch nicht da */ }
                await Task.Delay(1000);
            }
            schritt(100, T("Fertig", "Done"));
            Protokoll.Schreiben($"Eingerichtet: {ordner}, Modus {k.Modus}, Port {k.Port}, Version {Programm.Version}");
        }
        finally { http.Dispose(); }
    }

    private static async Task Werkzeug(string ziel, string? altPfad, string url, string[] namen, string zielOrdner,
        Action<string> log, Action<int> prozent)
    {
        Directory.CreateDirectory(zielOrdner);
        // A file over 1 000 000 bytes counts as already installed, which keeps both download and
        // copy from running on update. Smaller files are replaced.
        if (File.Exists(ziel) && new FileInfo(ziel).Length > 1_000_000) { log(Path.GetFileName(ziel) + T(" ist schon vorhanden.", " already present.")); return; }
        // 1. aus dem bisherigen Ordner mitnehmen, 2. aus dem Ordner des Setups
        var eigenes = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, Path.GetFileName(Path.GetDirectoryName(ziel)!), Path.GetFileName(ziel));
        foreach (var quelle in new[] { altPfad, eigenes })
        {
            // The old folder is tried first, then the setup folder. A source equal to the target
            // is skipped, and the first existing source wins even if some companion names are
            // missing there.
            if (quelle != null && File.Exists(quelle) && !string.Equals(quelle, ziel, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var n in namen)
                {
                    var dort = Path.Combine(Path.GetDirectoryName(quelle)!, n);
                    if (File.Exists(dort)) File.Copy(dort, Path.Combine(zielOrdner, n), true);
                }
                log(Path.GetFileName(ziel) + T(" übernommen aus ", " taken from ") + Path.GetDirectoryName(quelle));
                return;
            }
        }
        log(T("Lade ", "Downloading ") + url);
        var zip = Path.Combine(zielOrdner, "_download.zip");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LANVEDOR-Media-Setup/" + Programm.Version);
            using var antwort = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            antwort.EnsureSuccessStatusCode();
            // Without a Content-Length header the total is 0, and progress then stays at 0 % for
            // the whole download.
            var gesamt = antwort.Content.Headers.ContentLength ?? 0;
            using var ein = await antwort.Content.ReadAsStreamAsync();
            using var aus = File.Create(zip);
            var puffer = new byte[65536];
            long gelesen = 0; int n, letzte = -1;
            while ((n = await ein.ReadAsync(puffer)) > 0)
            {
                await aus.WriteAsync(puffer.AsMemory(0, n));
                gelesen += n;
                var p = gesamt > 0 ? (int)(gelesen * 100 / gesamt) : 0;
                // Reports only when the whole percentage changes, so the callback fires at most
                // about 101 times regardless of chunk count.
                if (p != letzte) { letzte = p; prozent(p); }
            }
        }
        // Only entries whose file name matches one of namen are extracted, and they go flat into
        // zielOrdner whatever folder they sat in inside the archive.
        using (var archiv = ZipFile.OpenRead(zip))
            foreach (var e in archiv.Entries.Where(e => namen.Contains(e.Name, StringComparer.OrdinalIgnoreCase)))
                e.ExtractToFile(Path.Combine(zielOrdner, e.Name), true);
        File.Delete(zip);
        log(string.Join(", ", namen) + T(" bereit.", " ready."));
    }

    /// <summary>
    /// Stops in three stages: the service, other instances of this program with their child
    /// processes, then node processes started from the installed folder.
    /// </summary>
    private static void AltesBeenden(Action<string> log)
    {
        try
        {
            using var sc = new ServiceController("BelraVik");
            // Waits up to 20 s for the stop. A missing service, a timeout or a refused stop all
            // end in the empty catch.
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                log(T("Dienst angehalten.", "Service stopped."));
            }
        }
        catch { /* gab keinen */ }
        // die eigenen Programme
        foreach (var p in Process.GetProcessesByName("BelraVik"))
            if (p.Id != Environment.ProcessId)
                try { p.Kill(true); p.WaitForExit(5000); } catch { /* weg */ }
        // der eigene Server (Node aus dem LANVEDOR-Ordner)
        var alt = Konfig.InstallierterOrdner();
        foreach (var p in Process.GetProcessesByName("node"))
        {
            try { if (alt != null && p.MainModule?.FileName?.StartsWith(alt, StringComparison.OrdinalIgnoreCase) == true) { p.Kill(true); p.WaitForExit(5000); } }
            catch { /* weg */ }
        }
    }

    /// <summary>
    /// Reading Status throws when no service of that name exists, which ends the method before
    /// sc.exe runs.
    /// </summary>
    private static void DienstEntfernen(Action<string>? log)
    {
        try { using (var sc = new ServiceController("BelraVik")) { _ = sc.Status; } }
        catch { return; } // gab keinen
        // Stop output is ignored because a service that is already stopped makes sc.exe fail
        // harmlessly. Only delete errors reach log.
        Befehl("sc.exe", "stop BelraVik", null);
        Befehl("sc.exe", "delete BelraVik", log);
    }

    /// <summary>
    /// Shortcuts go to the all-users Start menu and desktop. The first exception logs and skips the
    /// remaining ones.
    /// </summary>
    private static void Verknuepfungen(string exe, Action<string> log)
    {
        try
        {
            var start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "BelraVik");
            Directory.CreateDirectory(start);
            Lnk(Path.Combine(start, "LANVEDOR Media.lnk"), exe, "--oeffnen", T("LANVEDOR Media im Browser öffnen", "Open LANVEDOR Media in the browser"));
            Lnk(Path.Combine(start, "BelraVik (Infobereich).lnk"), exe, "--tray", T("Symbol im Infobereich starten", "Start tray icon"));
            Lnk(Path.Combine(start, "BelraVik einrichten.lnk"), exe, "", T("Einrichtung und Aktualisierung", "Setup and update"));
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            Lnk(Path.Combine(desktop, "LANVEDOR Media.lnk"), exe, "--oeffnen", T("LANVEDOR Media im Browser öffnen", "Open LANVEDOR Media in the browser"));
        }
        catch (Exception ex) { log(T("Verknüpfungen: ", "Shortcuts: ") + ex.Message); }
    }

    /// <summary>
    /// Creates the shortcut through the WScript.Shell COM object with late binding, overwriting an
    /// existing file. Icon index 0 is the executable's first icon.
    /// </summary>
    private static void Lnk(string datei, string exe, string? args, string text)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(t)!;
        dynamic l = shell.CreateShortcut(datei);
        l.TargetPath = exe;
        l.Arguments = args ?? "";
        l.Description = text;
        l.IconLocation = exe + ",0";
        l.WorkingDirectory = Path.GetDirectoryName(exe);
        l.Save();
    }

    /// <summary>Startet das Programm über eine Verknüpfung im Explorer, damit es mit den Rechten
    /// des angemeldeten Benutzers läuft und nicht als Administrator.</summary>
    private static void AlsBenutzerStarten(string exe, string args, Action<string> log)
    {
        try
        {
            // A fixed name inside the program folder, rewritten on every start.
            var lnk = Path.Combine(Path.GetDirectoryName(exe)!, "_start.lnk");
            Lnk(lnk, exe, args, "BelraVik");
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + lnk + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { log("Start: " + ex.Message); }
    }

    /// <summary>
    /// Returns the exit code, or -1 when the program cannot be started. Output is logged only on a
    /// non-zero exit with non-empty text.
    /// </summary>
    public static int Befehl(string prog, string args, Action<string>? log)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(prog, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Standard error is drained asynchronously while standard output is read to the end.
            // Reading both synchronously could hang once the unread pipe fills.
            var fehler = p.StandardError.ReadToEndAsync();
            var a = p.StandardOutput.ReadToEnd() + fehler.Result;
            p.WaitForExit(60000);
            if (log != null && p.ExitCode != 0 && a.Trim().Length > 0) log(prog + ": " + a.Trim());
            return p.ExitCode;
        }
        catch (Exception ex) { log?.Invoke(prog + ": " + ex.Message); return -1; }
    }

    /// <summary>
    /// Total byte size of all files in all subfolders. Any error, such as a missing folder or
    /// denied access, yields 0.
    /// </summary>
    private static long OrdnerGroesse(string o)
    {
        try { return new DirectoryInfo(o).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    // ---------------------------------------------------------------- entfernen

    public static void Entfernen(bool still)
    {
        // Falls back to Konfig.Programmordner when no installed folder is recorded.
        var ordner = Konfig.InstallierterOrdner() ?? Konfig.Programmordner;

        // Quiet removal skips both the confirmation and the final message. Any answer other than
        // Yes aborts before anything changes.
        if (!still && MessageBox.Show(
            T("BelraVik entfernen?\n\n" +
              "Deine Daten (Benutzer, Bibliotheken, Cover) bleiben in\n" +
              Konfig.Datenordner + "\nund werden bei einer neuen Einrichtung wieder benutzt.",
              "Remove BelraVik?\n\n" +
              "Your data (users, libraries, covers) stays in\n" +
              Konfig.Datenordner + "\nand is reused when you set it up again."),
            "BelraVik", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Processes and service are stopped first so the folder can be deleted afterwards. The
        // empty lambdas discard all log text.
        AltesBeenden(_ => { });
        DienstEntfernen(_ => { });

        // Cloud-Verbindung trennen, falls das Skript vorhanden ist – nur im Dienstmodus: im Anmeldemodus
        // darf der Benutzer den Serverordner ändern, das Skript liefe dann mit Administratorrechten.
        try
        {
            var nodeExe = Path.Combine(ordner, "laufzeit", "node.exe");
            var aufraumer = Path.Combine(ordner, "server", "cloud-trennen.js");
            // Runs the script only when node.exe, the script and service mode are all present. It
            // passes the data folder through an environment variable and waits at most 20 s.
            if (File.Exists(nodeExe) && File.Exists(aufraumer) && Konfig.Laden(ordner).Modus == "dienst")
            {
                var s = new ProcessStartInfo(nodeExe, "\"" + aufraumer + "\"") { UseShellExecute = false, CreateNoWindow = true };
                s.Environment["LANVEDOR_MEDIA_DATEN"] = Konfig.Datenordner;
                using var cp = Process.Start(s); cp?.WaitForExit(20000);
            }
        }
        catch { }

        // Every cleanup step ignores its own failure, so a missing entry does not stop the others.
        Befehl("netsh", "advfirewall firewall delete rule name=\"BelraVik\"", null);
        try { using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)) k?.DeleteValue("BelraVik", false); } catch { }
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelraVik", false); } catch { }
        try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "BelraVik"), true); } catch { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "LANVEDOR Media.lnk")); } catch { }

        // Eingerichtet (einrichtung.json vorhanden)? Dann den Programmordner hier räumen.
        if (File.Exists(Path.Combine(ordner, "einrichtung.json")))
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{ordner}\"")
            { UseShellExecute = false, CreateNoWindow = true });
        // The success message appears while the delayed rmdir is still waiting, so the message box
        // is independent of the outcome of the deletion.
        if (!still) MessageBox.Show(T("BelraVik wurde entfernt.", "BelraVik was removed."),
            "BelraVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
