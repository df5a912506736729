/*
 * Hosts the setup pages in a WebView2 control and acts as the bridge between their script and the
 * setup actions. The pages are served from program resources under a virtual base address. On
 * Load, Starten creates the browser environment, answers every request under Basis from a "ui/"
 * resource, and then navigates to index.html. Each incoming web message carries an id, a method
 * name "m" and parameters "p". Nachricht dispatches on the method and replies through Senden with
 * the same id, plus either ok and a result or an error text. Long installs push "log" and
 * "schritt" events over the same channel while they run.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelraVik;

/// <summary>Die Einrichtungsoberfläche, dargestellt im WebView2. Die Seiten kommen aus den Programmressourcen
/// unter ui/.</summary>
internal sealed class SetupFenster : Form
{
    /// <summary>
    /// Virtual host for the pages; the WebResourceRequested handler in Starten answers every
    /// request under it with a resource or a 404.
    /// </summary>
    private const string Basis = "https://setup.lanvedor-media/";

    /// <summary>
    /// Same dark color as the form's BackColor, shown until the first page paints.
    /// </summary>
    private readonly WebView2 web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = System.Drawing.Color.FromArgb(7, 13, 22),
    };

    public SetupFenster()
    {
        Text = "BelraVik – " + Programm.T("Einrichtung", "Setup") + " " + Programm.Version;
        Icon = Programm.Symbol();
        BackColor = System.Drawing.Color.FromArgb(7, 13, 22);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new System.Drawing.Size(900, 640);
        Size = new System.Drawing.Size(1100, 780);
        WindowState = FormWindowState.Maximized;
        Controls.Add(web);
        // Initialization waits for Load, after the control has been added to the form.
        Load += async (_, _) => await Starten();
    }

    private async Task Starten()
    {
        // Gives WebView2 a per-user data folder under local application data instead of its
        // default location.
        var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelraVik", "WebView2");
        var umgebung = await CoreWebView2Environment.CreateAsync(null, ordner);
        await web.EnsureCoreWebView2Async(umgebung);
        var cw = web.CoreWebView2;
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreDefaultContextMenusEnabled = false;

        // The filter has to be registered before Navigate, otherwise the request for index.html
        // would not be intercepted.
        cw.AddWebResourceRequestedFilter(Basis + "*", CoreWebView2WebResourceContext.All);
        cw.WebResourceRequested += (_, e) =>
        {
            var datei = "ui/" + new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            var strom = Programm.Ressource(datei);
            if (strom == null)
            {
                // A missing resource gets a 404 with no content and no headers.
                e.Response = cw.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
                return;
            }
            // The content type depends only on the extension, so for example .json or .woff falls
            // through to application/octet-stream.
            var muster = Path.GetExtension(datei) switch
            {
                ".html" => "text/html; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".png" => "image/png",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream",
            };
            e.Response = cw.Environment.CreateWebResourceResponse(strom, 200, "OK", "Content-Type: " + muster);
        };
        // Windows the page tries to open are suppressed here and handed to Programm.Oeffnen
        // instead.
        cw.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            Programm.Oeffnen(e.Uri);
        };
        // The page must post strings; Nachricht parses the JSON itself.
        cw.WebMessageReceived += async (_, e) => await Nachricht(e.TryGetWebMessageAsString());
        cw.Navigate(Basis + "index.html");
    }

    // ---------------------------------------------------------------------
    // JavaScript-Brücke
    // ---------------------------------------------------------------------

    private void Senden(object o)
    {
        // Serialization happens on the calling thread. Posting is marshalled to the UI thread,
        // which owns CoreWebView2, and BeginInvoke lets an install thread calling Log or Schritt
        // continue without waiting.
        var json = JsonSerializer.Serialize(o);
        if (InvokeRequired) BeginInvoke(() => web.CoreWebView2?.PostWebMessageAsJson(json));
        else web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    private void Log(string t) => Senden(new { ereignis = "log", text = t });
    /// <summary>
    /// The progress data is nested under "text": Schritt(40, "x") sends
    /// {"ereignis":"schritt","text":{"prozent":40,"text":"x"}}.
    /// </summary>
    private void Schritt(int p, string t) => Senden(new { ereignis = "schritt", text = new { prozent = p, text = t } });

    /// <summary>
    /// Case-insensitive binding lets camelCase keys from the page, such as host, fill properties
    /// such as Host.
    /// </summary>
    private readonly static JsonSerializerOptions JO = new() { PropertyNameCaseInsensitive = true };

    private async Task Nachricht(string roh)
    {
        JsonNode? nachricht;
        try
        {
            nachricht = JsonNode.Parse(roh);
        }
        catch
        {
            // A message that is not valid JSON is dropped without any reply.
            return;
        }
        // A missing id becomes 0. A missing method becomes "", which reaches the default case and
        // is answered with an "Unbekannt" error.
        int id = nachricht?["id"]?.GetValue<int>() ?? 0;
        string methode = nachricht?["m"]?.GetValue<string>() ?? "";
        var p = nachricht?["p"];
        try
        {
            // Blocking tests run through Task.Run so the UI thread stays responsive. The install
            // actions pass Log and Schritt so progress events arrive before the final reply.
            object ergebnis = methode switch
            {
                "info" => Info(),
                "ordnerWaehlen" => OrdnerWaehlen(p?["start"]?.GetValue<string>()),
                "dateiWaehlen" => DateiWaehlen(),
                "portPruefen" => new { frei = Installieren.PortFrei(p?["port"]?.GetValue<int>() ?? 8420, Konfig.InstallierterOrdner()) },
                "windows" => await Windows(p),
                "sshTesten" => await Task.Run(() => LinuxSsh.Testen(JsonSerializer.Deserialize<LinuxSsh.Zugang>(p, JO)!)),
                "linux" => await Linux(p),
                "netzlaufwerke" => Netzlaufwerke(),
                "pveTesten" => await Task.Run(() => Proxmox.Testen(JsonSerializer.Deserialize<Proxmox.Plan>(p, JO)!)),
                "proxmox" => new { adresse = await Proxmox.Anlegen(JsonSerializer.Deserialize<Proxmox.Plan>(p, JO)!, Log, Schritt) },
                "oeffnen" => Oeffnen(p?["url"]?.GetValue<string>()),
                "protokoll" => Oeffnen(Protokoll.Datei),
                "beenden" => Beenden(),
                _ => throw new Exception("Unbekannt: " + methode),
            };
            // Reusing the request id lets the page match each reply to its call.
            Senden(new { id, ok = true, ergebnis });
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben($"Einrichtung {methode}: {ex}");
            // The full exception goes to the log, while the page gets the inner exception's
            // message when there is one.
            Senden(new { id, ok = false, text = ex.InnerException?.Message ?? ex.Message });
        }
    }

    // ---------------------------------------------------------------------
    // Aktionen der Einrichtung
    // ---------------------------------------------------------------------

    private object Info()
    {
        // Without an installed folder there is no configuration, so mode, port and installed
        // version fall back to "anmeldung", 8420 and null.
        var ordner = Konfig.InstallierterOrdner();
        var k = ordner != null ? Konfig.Laden(ordner) : null;
        return new
        {
            version = Programm.Version,
            sprache = Programm.Deutsch ? "de" : "en",
            pc = Environment.MachineName,
            installiert = ordner ?? Konfig.StandardOrdner,
            medien = Konfig.Datenordner,
            installierteVersion = k?.Version,
            modus = k?.Modus ?? "anmeldung",
            port = k?.Port ?? 8420,
            adressen = Adressen(),
        };
    }

    private static string[] Adressen()
    {
        try
        {
            // Collects IPv4 addresses of interfaces that are up and not loopback, drops 169.254
            // link-local addresses and removes duplicates; any failure yields an empty array.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && i.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Where(a => !a.StartsWith("169.254"))
                .Distinct().ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private object OrdnerWaehlen(string? start)
    {
        string? gewaehlt = null;
        // Invoke blocks until the dialog closes on the UI thread, so gewaehlt is set before the
        // return; cancelling leaves pfad null.
        Invoke(() =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = start ?? "", Description = Programm.T("Installationsordner wählen", "Choose installation folder") };
            if (dialog.ShowDialog(this) == DialogResult.OK) gewaehlt = dialog.SelectedPath;
        });
        return new { pfad = gewaehlt };
    }

    private object DateiWaehlen()
    {
        string? gewaehlt = null;
        Invoke(() =>
        {
            // The filter matches every file name.
            using var dialog = new OpenFileDialog { Title = Programm.T("SSH-Schlüsseldatei wählen", "Choose SSH key file"), Filter = "SSH key|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) gewaehlt = dialog.FileName;
        });
        return new { pfad = gewaehlt };
    }

    private async Task<object> Windows(JsonNode? p)
    {
        var wunsch = JsonSerializer.Deserialize<Installieren.Wunsch>(p, JO)!;
        await Installieren.Ausfuehren(wunsch, Log, Schritt);
        var k = Konfig.Laden(string.IsNullOrWhiteSpace(wunsch.Ordner) ? Konfig.StandardOrdner : wunsch.Ordner);
        return new
        {
            adresse = k.Adresse,
            adressen = Adressen().Select(a => $"http://{a}:{k.Port}").ToArray(),
        };
    }

    private async Task<object> Linux(JsonNode? p)
    {
        var zugang = JsonSerializer.Deserialize<LinuxSsh.Zugang>(p, JO)!;
        await LinuxSsh.Installieren(zugang, p?["medien"]?.GetValue<string>(), Log, Schritt);
        // The address is built from the trimmed Host and the Port carried in the same Zugang.
        return new { adresse = $"http://{zugang.Host.Trim()}:{zugang.Port}" };
    }

    private static object Netzlaufwerke()
    {
        var liste = new List<object>();
        try
        {
            // Mapped drives are read from HKCU\Network, where each subkey name is a drive letter.
            using var schluessel = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network");
            foreach (var name in schluessel?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var k = schluessel!.OpenSubKey(name);
                string? pfad = k?.GetValue("RemotePath") as string;
                string? nutzer = k?.GetValue("UserName") as string;
                // Only entries whose remote path starts with a double backslash are listed.
                if (string.IsNullOrEmpty(pfad) || !pfad.StartsWith(@"\\")) continue;
                // For \\nas\media\films, teile is ["nas","media","films"] and rechner is "nas".
                var teile = pfad.TrimStart('\\').Split('\\');
                string rechner = teile[0];
                string ip = rechner;
                try
                {
                    // The host name is replaced by its first IPv4 address; if resolution fails or
                    // finds none, the name is kept.
                    ip = System.Net.Dns.GetHostAddresses(rechner)
                        .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? rechner;
                }
                catch { }
                // The example becomes //ip/media/films with forward slashes.
                string quelle = "//" + ip + "/" + string.Join("/", teile.Skip(1));
                // A user written as DOMAIN\name is cut down to name.
                if (nutzer != null && nutzer.Contains('\\')) nutzer = nutzer[(nutzer.LastIndexOf('\\') + 1)..];
                liste.Add(new { buchstabe = name.ToUpperInvariant() + ":", unc = pfad, quelle, nutzer = nutzer ?? "" });
            }
        }
        catch { }
        return liste;
    }

    private object Oeffnen(string? ziel)
    {
        // Null or empty targets are ignored, and the result is true in every case.
        if (!string.IsNullOrEmpty(ziel)) Programm.Oeffnen(ziel!);
        return true;
    }

    private object Beenden()
    {
        // Verzögert schließen, damit die Antwort der Brücke noch ankommt.
        BeginInvoke(new Action(Close));
        return true;
    }
}
