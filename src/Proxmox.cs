/*
 * Sets up and inspects a Proxmox VE host using SSH commands only. Testen logs in, requires uid 0
 * and working pveversion output, then collects storage, bridges, candidate media folders, running
 * containers that carry a version.json, taken names and memory figures, and returns them as one
 * object the caller can use to fill a Plan. Anlegen takes that Plan and uploads a setup script, a
 * quoted key=value file, a folder list, share credentials and a package into a private temporary
 * directory. It then runs the script, streams its output into the log and progress callbacks, and
 * removes the directory afterwards. Both methods get their SSH credentials from Zugang.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renci.SshNet;

namespace BelraVik
{
    /// <summary>
    /// Legt einen Linux-Container auf einem Proxmox-VE-Host an.
    /// Es wird nur SSH verwendet.
    /// </summary>
    internal static class Proxmox
    {
        /// <summary>
        /// Host, SshPort, Benutzer, Passwort and Schluessel only feed Zugang. The other fields
        /// reach the host through Anlegen, so a new field gets to the script only if it has a
        /// matching W call or upload file.
        /// </summary>
        public sealed class Plan
        {
            public string Host { get; set; }
            public int SshPort { get; set; } = 22;
            public string Benutzer { get; set; } = "root";
            public string Passwort { get; set; } = "";
            public string Schluessel { get; set; } = "";
            public int CtId { get; set; }
            public string Name { get; set; } = "lanvedor-media";
            public int Kerne { get; set; } = 2;
            public int Ram { get; set; } = 2048;
            public int Platte { get; set; } = 16;
            public string Speicher { get; set; } = "local-lvm";
            public string VorlagenSpeicher { get; set; } = "local";
            public string Bruecke { get; set; } = "vmbr0";
            /// <summary>
            /// Anlegen compares this against "fest" when it chooses the fallback address for the
            /// returned URL; any other value falls back to Host.
            /// </summary>
            public string IpArt { get; set; } = "dhcp";
            public string Ip { get; set; } = "";
            public string Gateway { get; set; } = "";
            public string CtPasswort { get; set; } = "";
            public List<string> Ordner { get; set; } = new List<string>();
            public string NasAdresse { get; set; } = "";
            public string NasBenutzer { get; set; } = "";
            public string NasPasswort { get; set; } = "";
            public int Port { get; set; } = 8420;
            public bool Aktualisieren { get; set; }
        }

        /// <summary>
        /// A blank or whitespace-only user falls back to root, which Testen requires anyway.
        /// </summary>
        private static LinuxSsh.Zugang Zugang(Plan p) => new LinuxSsh.Zugang
        {
            Host = p.Host,
            SshPort = p.SshPort,
            Benutzer = string.IsNullOrWhiteSpace(p.Benutzer) ? "root" : p.Benutzer,
            Passwort = p.Passwort,
            Schluessel = p.Schluessel
        };

        /// <summary>Fragt den Rechner ab und prüft, ob es wirklich ein Proxmox-Host ist.</summary>
        public static object Testen(Plan p)
        {
            // Receives whatever Verbinden passes to its callback and is returned as Fingerabdruck;
            // it stays null if the callback never runs.
            string? fp = null;
            ConnectionInfo info = LinuxSsh.Info(Zugang(p));
            using var c = new SshClient(info);
            LinuxSsh.Verbinden(c, info, f => fp = f);

            string Lauf(string b) => LinuxSsh.Lauf(c, b);
            // Stops before the later commands, which read /etc/pve and call pct and qm.
            if (Lauf("id -u") != "0")
                throw new Exception(Programm.T(
                    "Bitte als root am Proxmox-Host anmelden.",
                    "Please sign in as root on the Proxmox host."));

            // With stderr discarded, a host without pveversion yields empty output, and the check
            // below rejects it.
            string version = Lauf("pveversion 2>/dev/null | head -1");
            if (string.IsNullOrEmpty(version))
                throw new Exception(Programm.T(
                    "Das ist kein Proxmox-Host (pveversion fehlt). Für einen normalen Linux-Rechner bitte „Linux-Server per SSH“ wählen.",
                    "This is not a Proxmox host. For a normal Linux machine choose “Linux server via SSH”."));

            // Kept as text; if it is empty or not numeric, the result reports 100 as NaechsteId.
            string nextId = Lauf("pvesh get /cluster/nextid 2>/dev/null");

            // Speicher für Container: Name, Typ, freier Platz in MB (pvesm zeigt KiB)
            var speicher = Lauf("pvesm status -content rootdir 2>/dev/null | awk 'NR>1 && $3==\"active\" {printf \"%s|%s|%d\\n\", $1, $2, $6/1024}'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(z => z.Split('|'))
                .Where(a => a.Length == 3)
                .Select(a => new { Name = a[0], Typ = a[1], FreiMb = int.TryParse(a[2], out var m) ? m : 0 })
                .ToArray();

            // Speicher für Vorlagen
            var vorlagenSp = Lauf("pvesm status -content vztmpl 2>/dev/null | awk 'NR>1 && $3==\"active\" {print $1}'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // Bridges are the interface names under /sys/class/net that start with vmbr; the array
            // may be empty.
            var bruecken = Lauf("ls /sys/class/net 2>/dev/null | grep -E '^vmbr'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // Datenträger, die bestehende Container schon einbinden, und weitere Ordner,
            // die als Medienordner in Frage kommen.
            var ctEinbindungen = Lauf(
                "for f in /etc/pve/lxc/*.conf; do id=$(basename $f .conf); grep -E '^mp[0-9]+:' $f | while IFS= read -r z; do v=$(echo \"$z\" | sed -E 's/^mp[0-9]+: *([^,]+),.*/\\1/'); m=$(echo \"$z\" | sed -nE 's/.*mp=([^,]+).*/\\1/p'); case \"$v\" in /*) h=$v;; *) h=$(pvesm path \"$v\" 2>/dev/null);; esac; n=$(sed -nE 's/^hostname: *//p' $f | head -1); [ -n \"$h\" ] && [ -d \"$h\" ] && echo \"$h|Container $id $n: $m\"; done; done 2>/dev/null | sort -u | head -50")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Lists existing directories one or two levels below common mount roots, skipping
            // /mnt/pve itself and entries named images, template, dump, private, snippets or
            // lost+found; the list is sorted, deduplicated and capped at 150 lines.
            var gefunden = Lauf(
                "for d in /mnt/* /mnt/pve/* /media/* /srv/* /tank/* /data/* /mnt/*/*; do [ -d \"$d\" ] && [ \"$d\" != /mnt/pve ] && case \"$d\" in */images|*/template|*/dump|*/private|*/snippets|*/lost+found) ;; *) echo \"$d\";; esac; done 2>/dev/null | sort -u | head -150")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Each mount line has the form "hostpath|Container id name: mountpoint". It is split
            // at the first '|' only, so the title keeps any later '|'.
            var bekannt = ctEinbindungen.Select(z => z.Split('|', 2)).Where(a => a.Length == 2)
                .Select(a => (Pfad: a[0], Titel: a[1])).ToList();
            // Two lines for the same host path, from containers 101 and 105, merge into one entry
            // whose Container is "Container 101 x, Container 105 y". That is the text before each
            // title's first ':'. Found folders that no container mounts are appended with an empty
            // Container.
            var genutzt = bekannt.GroupBy(a => a.Pfad).Select(g =>
                new { Pfad = g.Key, Container = string.Join(", ", g.Select(a => a.Titel.Split(':')[0]).Distinct()) })
                .Concat(gefunden.Where(o => !bekannt.Any(a => a.Pfad == o)).Select(o => new { Pfad = o, Container = "" }))
                .ToArray();

            // LANVEDOR-Media-Container dieses Proxmox-Hosts – nur laufende werden abgefragt.
            var ctListe = Lauf(
                "for c in $(pct list 2>/dev/null | awk 'NR>1 && $2==\"running\" {print $1}'); do " +
                "v=$(pct exec $c -- sh -c 'grep -o \"\\\"version\\\": *\\\"[^\\\"]*\" /opt/lanvedor-media/version.json 2>/dev/null' " +
                "| head -1 | grep -o '[0-9][0-9.]*'); [ -n \"$v\" ] && " +
                "echo \"$c|$(pct config $c | sed -nE 's/^hostname: *//p')|$v\"; done 2>/dev/null")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(z => z.Split('|')).Where(a => a.Length == 3)
                .Select(a => new { CtId = int.TryParse(a[0], out var n) ? n : 0, Name = a[1], Version = a[2] })
                .ToArray();

            // Collects the last column of pct list and the second column of qm list, putting
            // container and VM names into one list.
            var belegt = Lauf("pct list 2>/dev/null | awk 'NR>1 {print $NF}'; " +
                              "qm list 2>/dev/null | awk 'NR>1 {print $2}'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // Converts MemTotal and MemAvailable from kB to MB and prints them as
            // "total|available"; a missing part becomes an empty string in the result.
            string[] mem = Lauf("awk '/^MemTotal:/ {t=int($2/1024)} /^MemAvailable:/ {a=int($2/1024)} END {print t\"|\"a}' /proc/meminfo").Split('|');

            c.Disconnect();

            // Because the result has an anonymous type, callers reach its members only through
            // reflection or serialization, so renaming a property changes what they receive.
            return new
            {
                Version = version,
                NaechsteId = int.TryParse(nextId, out int id) ? id : 100,
                Speicher = speicher,
                VorlagenSpeicher = vorlagenSp,
                Bruecken = bruecken,
                Genutzt = genutzt,
                CtListe = ctListe,
                Belegt = belegt,
                RamGesamt = mem.Length > 0 ? mem[0] : "",
                RamFrei = mem.Length > 1 ? mem[1] : "",
                Fingerabdruck = fp
            };
        }

        /// <summary>
        /// Validates the plan, then runs every blocking SSH step on the thread pool. It reports
        /// progress through schritt as a percentage from 3 to 100 with a label, and returns the URL
        /// built from the script's reported IP, the fixed IP or the SSH host, in that order.
        /// </summary>
        public static async Task<string> Anlegen(Plan p, Action<string> log, Action<int, string> schritt)
        {
            // Zeilenumbrüche trennen die Ordnereinträge – dürfen darin nicht vorkommen
            if (p.Ordner.Any(o => o.Contains('\n'))) throw new Exception("Ordner?");
            // Der Name wird als Rechnername des Containers verwendet
            if (!Regex.IsMatch(p.Name ?? "", "^[a-zA-Z0-9][a-zA-Z0-9-]{0,62}$"))
                throw new Exception(Programm.T(
                    "Der Name darf nur Buchstaben, Zahlen und Bindestriche enthalten.",
                    "The name may only contain letters, digits and hyphens."));
            // Set inside the task from an __IP__ line and read only after the await.
            string? ip = null;

            await Task.Run(() =>
            {
                // ---------- Verbindung ----------
                schritt(3, Programm.T("Mit Proxmox verbinden", "Connecting to Proxmox"));
                ConnectionInfo info = LinuxSsh.Info(Zugang(p));
                using var c = new SshClient(info);
                LinuxSsh.Verbinden(c, info, null);

                // The random eight-hex-character suffix keeps concurrent runs apart, and mode 700
                // keeps the uploaded passwords readable only by the owner.
                string tmp = "/root/.lanvedor-media-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                LinuxSsh.Lauf(c, "mkdir -p " + tmp + " && chmod 700 " + tmp);

                // ---------- Dateien hochladen (geprüft) ----------
                schritt(6, Programm.T("Dateien übertragen", "Uploading files"));
                // The try starts after the directory exists, so the finally removes it whether the
                // uploads or the script fail.
                try
                {
                    // Disposed when the try block ends, before the finally deletes the directory.
                    using var hoch = new LinuxSsh.Uebertragung(c, info, log);

                    // Einrichtungsskript
                    using (Stream e = Programm.Ressource("proxmox-ct.sh"))
                    {
                        var ms = new MemoryStream();
                        e.CopyTo(ms);
                        hoch.Datei(ms, tmp + "/proxmox-ct.sh");
                    }

                    var werte = new StringBuilder();
                    // Each call appends one KEY='value' line. Values are formatted with the
                    // invariant culture, so numbers carry no locale separators, and Q shell-quotes
                    // them. For example, a value it's becomes 'it'\''s'.
                    void W(string k, object? v) => werte.Append(k).Append('=').Append(Q(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "")).Append('\n');

                    W("CTID", p.CtId);
                    W("NAME", p.Name);
                    W("KERNE", p.Kerne);
                    W("RAM", p.Ram);
                    W("PLATTE", p.Platte);
                    W("SPEICHER", p.Speicher);
                    W("VORLAGEN_SPEICHER", p.VorlagenSpeicher);
                    W("BRUECKE", p.Bruecke);
                    W("IP_ART", p.IpArt);
                    W("IP", p.Ip);
                    W("GATEWAY", p.Gateway);
                    W("CT_PASSWORT", p.CtPasswort);
                    // Trims the address and turns backslashes into slashes, so \\server\share
                    // becomes //server/share.
                    W("NAS_ADRESSE", p.NasAdresse?.Trim().Replace('\\', '/'));
                    W("PORT", p.Port);
                    W("AKTUALISIEREN", p.Aktualisieren ? 1 : 0);

                    // Each file is written as UTF-8 without BOM and with LF line endings, then
                    // restricted to mode 600.
                    void Datei(string name, string inhalt)
                    {
                        using var ms = new MemoryStream(new UTF8Encoding(false).GetBytes(inhalt.Replace("\r\n", "\n")));
                        hoch.Datei(ms, tmp + "/" + name);
                        LinuxSsh.Lauf(c, "chmod 600 " + LinuxSsh.Q(tmp + "/" + name));
                    }

                    Datei("werte", werte.ToString());
                    // One folder per line with a trailing newline; the newline check at the start
                    // keeps entries from splitting.
                    Datei("ordner.txt", string.Join("\n", p.Ordner) + "\n");
                    // Values go in unquoted, in username= and password= form.
                    Datei("nas.zugang", $"username={p.NasBenutzer}\npassword={p.NasPasswort}\n");

                    // LANVEDOR-Media selbst (startfertiges Paket)
                    using (Stream s = Programm.Ressource("paket.tgz"))
                    {
                        // Upload progress runs from 6 to 16: at half of the package, 6 + 5 = 11.
                        // Math.Max guards against an empty stream dividing by zero.
                        long gesamt = s.Length;
                        hoch.Datei(s, tmp + "/paket.tgz", gelesen =>
                            schritt(6 + (int)(gelesen * 10L / Math.Max(1, gesamt)),
                                Programm.T("Dateien übertragen", "Uploading files")));
                    }

                    log(Programm.T("Dateien hochgeladen und geprüft.", "Files uploaded and verified."));

                    // ---------- Einrichtung auf Proxmox ----------
                    schritt(18, p.Aktualisieren
                        ? Programm.T("LANVEDOR Media aktualisieren", "Updating LANVEDOR Media")
                        : Programm.T("Container anlegen", "Creating container"));
                    // stderr is merged into stdout, and the final echo appends "__ENDE__" plus the
                    // exit code, so the status arrives through the same stream.
                    using var cmd = c.CreateCommand("bash " + tmp + "/proxmox-ct.sh 2>&1; echo \"__ENDE__$?\"");
                    cmd.CommandTimeout = TimeSpan.FromMinutes(40);
                    var ar = cmd.BeginExecute();
                    var rd = new StreamReader(cmd.OutputStream, Encoding.UTF8);
                    int exit = -1;
                    int fortschritt = 18;
                    // Loops until the command is complete and the reader is drained; a null line
                    // means no data yet, so it waits 150 ms.
                    while (!ar.IsCompleted || !rd.EndOfStream)
                    {
                        string? z = rd.ReadLine();
                        if (z == null) { System.Threading.Thread.Sleep(150); continue; }
                        // Marker lines are consumed and not logged. Without an __ENDE__ line, exit
                        // stays -1 and the run counts as failed.
                        if (z.StartsWith("__ENDE__")) { int.TryParse(z.Substring(8), out exit); continue; }
                        if (z.StartsWith("__IP__")) { ip = z.Substring(6).Trim(); continue; }
                        // Each "== " heading adds 6, capped at 96: starting from 18, thirteen
                        // headings reach 96. The label is the line stripped of '=' and spaces.
                        if (z.StartsWith("== "))
                        {
                            fortschritt = Math.Min(96, fortschritt + 6);
                            schritt(fortschritt, z.Trim('=', ' '));
                        }
                        log(z);
                    }
                    cmd.EndExecute(ar);
                    if (exit != 0)
                        throw new Exception(Programm.T("Die Einrichtung auf Proxmox ist fehlgeschlagen (siehe Protokoll oben).", "Setup on Proxmox failed (see log above)."));
                }
                finally
                {
                    // Cleanup runs only on a live connection, and its errors are swallowed so they
                    // cannot replace an exception from the try.
                    try { if (c.IsConnected) { LinuxSsh.Lauf(c, "rm -rf " + tmp); c.Disconnect(); } } catch { }
                }
                schritt(100, Programm.T("Fertig", "Done"));
            });

            // For "fest", an Ip written as address/prefix yields only the part before '/'.
            string adresse = !string.IsNullOrEmpty(ip) ? ip
                : p.IpArt == "fest" ? p.Ip.Split('/')[0] : p.Host;
            return $"http://{adresse}:{p.Port}";
        }

        /// <summary>
        /// Wraps the text in single quotes and turns each ' into '\'' so the shell reads it
        /// literally; null becomes ''.
        /// </summary>
        private static string Q(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";
    }
}
