using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;
using static BelraVik.Programm;

namespace BelraVik;

/// <summary>Richtet LANVEDOR Media auf einem Linux-Rechner per SSH ein; auch die Grundlage für Proxmox.</summary>
internal static class LinuxSsh
{
    public sealed class Zugang
    {
        public string Host { get; set; } = "";
        public int SshPort { get; set; } = 22;
        public string Benutzer { get; set; } = "root";
        public string Passwort { get; set; } = "";
        /// <summary>Pfad einer privaten Schlüsseldatei.</summary>
        public string Schluessel { get; set; } = "";
        /// <summary>Port des Servers.</summary>
        public int Port { get; set; } = 8420;
    }

    /// <summary>Verbindungsdaten mit Schlüssel und/oder Passwort.</summary>
    public static ConnectionInfo Info(Zugang z)
    {
        var benutzer = string.IsNullOrWhiteSpace(z.Benutzer) ? "root" : z.Benutzer.Trim();
        var wege = new List<AuthenticationMethod>();
        if (!string.IsNullOrWhiteSpace(z.Schluessel))
            wege.Add(new PrivateKeyAuthenticationMethod(benutzer, new PrivateKeyFile(z.Schluessel.Trim())));
        if (!string.IsNullOrEmpty(z.Passwort) || wege.Count == 0)
            wege.Add(new PasswordAuthenticationMethod(benutzer, z.Passwort ?? ""));
        return new ConnectionInfo((z.Host ?? "").Trim(), z.SshPort, benutzer, wege.ToArray()) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Verbindet und reicht den SHA256-Fingerabdruck des Rechners weiter.</summary>
    public static void Verbinden(SshClient c, ConnectionInfo info, Action<string>? fingerabdruck)
    {
        c.HostKeyReceived += (_, e) => { fingerabdruck?.Invoke("SHA256:" + e.FingerPrintSHA256); e.CanTrust = true; };
        try { c.Connect(); }
        catch (SshAuthenticationException ex)
        {
            throw new Exception(T("Anmeldung abgelehnt (Benutzer, Passwort oder Schlüssel prüfen): ", "Sign-in refused (check user, password or key): ") + ex.Message);
        }
    }

    /// <summary>Führt einen Befehl aus und gibt seine Ausgabe ohne Leerraum am Rand zurück.</summary>
    public static string Lauf(SshClient c, string befehl)
    {
        using var cmd = c.RunCommand(befehl);
        return cmd.Result.Trim();
    }

    /// <summary>In einfache Anführungszeichen für die Shell, z. B. it's → 'it'\''s'.</summary>
    public static string Q(string? s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";

    /// <summary>sudo, dem das Passwort auf der Standardeingabe gegeben wird (ohne Passwort: nur ohne Nachfrage).</summary>
    private static string Sudo(Zugang z) => string.IsNullOrEmpty(z.Passwort) ? "sudo -n " : $"printf '%s\\n' {Q(z.Passwort)} | sudo -S -p '' ";

    /// <summary>Lädt Dateien per SFTP hoch und vergleicht danach ihre SHA256-Summe.</summary>
    public sealed class Uebertragung : IDisposable
    {
        private readonly SshClient c;
        private readonly SftpClient sftp;
        private readonly Action<string> log;

        public Uebertragung(SshClient c, ConnectionInfo info, Action<string> log)
        {
            this.c = c;
            this.log = log;
            sftp = new SftpClient(info);
            sftp.Connect();
        }

        public void Datei(Stream s, string pfad, Action<long>? fortschritt = null)
        {
            s.Position = 0;
            sftp.UploadFile(s, pfad, true, n => fortschritt?.Invoke((long)n));
            s.Position = 0;
            string lokal;
            using (var sha = SHA256.Create()) lokal = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            if (Lauf(c, "sha256sum " + Q(pfad)).Split(' ')[0] != lokal)
                throw new Exception(T("Die Übertragung ist fehlerhaft: ", "The upload is corrupted: ") + pfad);
            log(T("Übertragen und geprüft: ", "Uploaded and verified: ") + pfad);
        }

        public void Dispose() => sftp.Dispose();
    }

    /// <summary>Was die Seite zum Rechner zeigt: System, Rechte, installierte Version, Fingerabdruck.</summary>
    public static object Testen(Zugang z)
    {
        string? fp = null;
        var info = Info(z);
        using var c = new SshClient(info);
        Verbinden(c, info, f => fp = f);
        var system = Lauf(c, ". /etc/os-release 2>/dev/null; echo \"${PRETTY_NAME:-$(uname -s)} ($(uname -m))\"");
        var rechte = Lauf(c, "id -u") == "0" ? "root" : Lauf(c, Sudo(z) + "true 2>/dev/null && echo sudo");
        var version = Lauf(c, "grep -o '\"version\": *\"[^\"]*\"' /opt/lanvedor-media/version.json 2>/dev/null | grep -o '[0-9][0-9.]*'");
        c.Disconnect();
        return new { System = system, Rechte = rechte, Installiert = version == "" ? null : version, Fingerabdruck = fp };
    }

    /// <summary>Lädt paket.tgz hoch, entpackt es nach /opt/lanvedor-media und führt install-linux.sh aus.</summary>
    public static Task Installieren(Zugang z, string? medien, Action<string> log, Action<int, string> schritt) => Task.Run(() =>
    {
        schritt(3, T("Verbinden", "Connecting"));
        var info = Info(z);
        using var c = new SshClient(info);
        Verbinden(c, info, null);
        var tmp = "/tmp/.lanvedor-media-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Lauf(c, "mkdir -p " + tmp + " && chmod 700 " + tmp);
        try
        {
            schritt(5, T("Paket übertragen", "Uploading package"));
            using (var hoch = new Uebertragung(c, info, log))
            using (var s = Ressource("paket.tgz")!)
                hoch.Datei(s, tmp + "/paket.tgz", n => schritt(5 + (int)(n * 25L / Math.Max(1, s.Length)), T("Paket übertragen", "Uploading package")));

            schritt(30, T("Einrichten", "Setting up"));
            var skript = $"mkdir -p /opt/lanvedor-media && tar -xzf {tmp}/paket.tgz -C /opt/lanvedor-media && bash /opt/lanvedor-media/install-linux.sh {z.Port} {Q(medien)}";
            var root = Lauf(c, "id -u") == "0";
            using var cmd = c.CreateCommand((root ? "" : Sudo(z)) + "sh -c " + Q(skript) + " 2>&1");
            cmd.CommandTimeout = TimeSpan.FromMinutes(30);
            var ar = cmd.BeginExecute();
            using var rd = new StreamReader(cmd.OutputStream);
            int fortschritt = 30;
            for (var zeile = rd.ReadLine(); zeile != null; zeile = rd.ReadLine())
            {
                if (zeile.StartsWith("== ")) schritt(fortschritt = Math.Min(96, fortschritt + 10), zeile.Trim('=', ' '));
                log(zeile);
            }
            cmd.EndExecute(ar);
            if (cmd.ExitStatus != 0)
                throw new Exception(T("Die Einrichtung auf dem Linux-Rechner ist fehlgeschlagen (siehe Protokoll oben).", "Setup on the Linux machine failed (see log above)."));
        }
        finally
        {
            try { Lauf(c, "rm -rf " + tmp); c.Disconnect(); } catch { /* aufräumen darf nicht stören */ }
        }
        schritt(100, T("Fertig", "Done"));
    });
}
