/*
 * Runs the notification-area icon as the process's message loop. A named mutex lets only one
 * instance show the icon; a second start only opens the configured address. Outside service mode
 * the icon hosts the server through Lauf and stops it when the loop ends. In service mode the menu
 * controls the Windows service through elevated sc commands. A five-second timer polls /api/status
 * to update the status line, the tooltip and a one-time balloon.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace BelraVik;

/// <summary>Symbol im Infobereich (rechts unten). Außerhalb des Dienstmodus startet es den Server selbst.</summary>
internal static class Tray
{
    private static NotifyIcon? symbol;
    private static Lauf? lauf;
    private static Konfig k = null!;
    private static ToolStripMenuItem? statusZeile, startStop;
    /// <summary>
    /// Together these make the "running" balloon appear only once, on the first change from
    /// unreachable to reachable.
    /// </summary>
    private static bool zuletztOk, ersteMeldung = true;
    /// <summary>
    /// The 4-second timeout is shorter than the 5-second poll interval, so a hanging request
    /// normally ends before the next tick.
    /// </summary>
    private static readonly System.Net.Http.HttpClient http = new() { Timeout = TimeSpan.FromSeconds(4) };

    public static void Starten()
    {
        // The using keeps the mutex held until Starten returns, which is after Application.Run
        // ends; allein is false when another process already owns it.
        using var einmalig = new System.Threading.Mutex(true, "BelraVikTray", out bool allein);
        if (!allein)
        {
            Programm.Oeffnen(Konfig.Laden(null).Adresse);
            return;
        }
        k = Konfig.Laden(null);

        // Every mode other than "dienst" hosts the server in this process, and its warnings appear
        // as balloons.
        if (k.Modus != "dienst")
        {
            lauf = new Lauf(k);
            lauf.Meldung += m => Hinweis(m, ToolTipIcon.Warning);
            lauf.Start();
        }

        var menu = new ContextMenuStrip();
        menu.Items.Add(Programm.T("LANVEDOR Media öffnen", "Open LANVEDOR Media"), null, (_, _) => Programm.Oeffnen(k.Adresse)).Font =
            new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold);
        statusZeile = new ToolStripMenuItem(Programm.T("Status wird geprüft …", "Checking status …")) { Enabled = false };
        menu.Items.Add(statusZeile);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Programm.T("Neu starten", "Restart"), null, (_, _) => NeuStarten());
        if (k.Modus == "dienst")
        {
            startStop = new ToolStripMenuItem(Programm.T("Dienst anhalten", "Stop service"), null, (_, _) => DienstUmschalten());
            menu.Items.Add(startStop);
        }
        menu.Items.Add(Programm.T("Protokoll anzeigen", "Show log"), null, (_, _) => Programm.Oeffnen(Protokoll.Datei));
        menu.Items.Add(Programm.T("Einrichtung / Aktualisieren", "Setup / Update"), null, (_, _) =>
        {
            // Starts this same executable again, and any failure to start it is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true }); } catch { }
        });
        menu.Items.Add(new ToolStripSeparator());
        // In service mode this item only hides the icon, and the service keeps running.
        menu.Items.Add(k.Modus == "dienst" ? Programm.T("Symbol ausblenden (Dienst läuft weiter)", "Hide icon (service keeps running)") : Programm.T("LANVEDOR Media beenden", "Quit LANVEDOR Media"),
            null, (_, _) => Beenden());

        symbol = new NotifyIcon
        {
            Icon = Programm.Symbol(),
            Text = "BelraVik",
            ContextMenuStrip = menu,
            Visible = true,
        };
        symbol.DoubleClick += (_, _) => Programm.Oeffnen(k.Adresse);

        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        timer.Tick += async (_, _) => await Pruefen();
        timer.Start();
        // Runs an immediate first check instead of waiting for the first tick.
        _ = Pruefen();

        // The loop runs without a form until Application.Exit; after that the icon is hidden and
        // any in-process server is stopped.
        Application.Run();
        symbol.Visible = false;
        lauf?.Stop();
    }

    private static async System.Threading.Tasks.Task Pruefen()
    {
        bool ok;
        // Both a non-success status and any exception count as not reachable.
        try { ok = (await http.GetAsync(k.Adresse + "/api/status")).IsSuccessStatusCode; }
        catch { ok = false; }
        bool dienstAngehalten = false;
        if (k.Modus == "dienst")
        {
            try
            {
                using var dienst = new ServiceController("BelraVik");
                dienstAngehalten = dienst.Status == ServiceControllerStatus.Stopped;
                startStop!.Text = dienstAngehalten ? Programm.T("Dienst starten", "Start service") : Programm.T("Dienst anhalten", "Stop service");
            }
            catch { }
        }
        // Reachable shows the address. Unreachable with the service stopped shows "stopped". Any
        // other unreachable state shows "starting".
        statusZeile!.Text = ok ? "● " + Programm.T("Läuft: ", "Running: ") + k.Adresse
            : dienstAngehalten ? "○ " + Programm.T("Dienst angehalten", "Service stopped") : "○ " + Programm.T("Startet …", "Starting …");
        symbol!.Text = "BelraVik – " + (ok ? Programm.T("läuft", "running") : Programm.T("nicht erreichbar", "not reachable"));

        if (ok && !zuletztOk && ersteMeldung)
        {
            Hinweis(Programm.T("LANVEDOR Media läuft: ", "LANVEDOR Media is running: ") + k.Adresse, ToolTipIcon.Info);
            ersteMeldung = false;
        }
        zuletztOk = ok;
    }

    private static void Hinweis(string text, ToolTipIcon art)
    {
        if (symbol == null) return;
        try { symbol.ShowBalloonTip(5000, "BelraVik", text, art); } catch { }
    }

    private static void NeuStarten()
    {
        // A restart goes through the service in service mode and through Lauf otherwise.
        if (k.Modus == "dienst") DienstSteuern("restart");
        else lauf?.NeuStarten();
        Hinweis(Programm.T("LANVEDOR Media startet neu …", "LANVEDOR Media is restarting …"), ToolTipIcon.Info);
    }

    private static void DienstUmschalten()
    {
        try
        {
            using var dienst = new ServiceController("BelraVik");
            // A stopped service is started; any other status leads to a stop.
            DienstSteuern(dienst.Status == ServiceControllerStatus.Stopped ? "start" : "stop");
        }
        catch { }
    }

    private static void DienstSteuern(string was)
    {
        // "&" runs each command regardless of the previous result, so a restart is stop, a
        // 3-second wait, then start; "start" gives "/c sc start BelraVik".
        string argumente = was == "restart"
            ? "/c sc stop BelraVik & timeout /t 3 /nobreak >nul & sc start BelraVik"
            : "/c sc " + was + " BelraVik";
        // The runas verb asks for elevation; if the request is declined, the exception is
        // swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", argumente)
        { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden }); } catch { }
    }

    private static void Beenden()
    {
        // Only in-process mode asks for confirmation, because quitting there stops the server; in
        // service mode the loop ends at once.
        if (k.Modus != "dienst" && MessageBox.Show(Programm.T(
            "LANVEDOR Media beenden? Dann ist LANVEDOR Media auf keinem Gerät mehr erreichbar, bis du es wieder startest.",
            "Quit LANVEDOR Media? It will not be reachable from any device until you start it again."),
            "BelraVik", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Application.Exit();
    }
}
