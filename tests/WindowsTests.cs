/*
 * Drives the setup window and the installed program end to end. Fenster starts the window on its
 * own STA thread and talks to it over HTTP, posting requests and reading replies from an event
 * stream. Einrichtung uses Fenster once per test class to install into a fresh temporary folder on
 * a free port. The tests share that one install: they check its files, configuration and registry
 * entries, then start the tray, service, open and uninstall entry points as separate mono
 * processes and watch the server address.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace BelraVik.Tests;

/// <summary>The setup window, reached through the WebView2 stand-in's bridge as the page reaches it.</summary>
public sealed class Fenster : IDisposable
{
    /// <summary>
    /// The port is chosen before the window starts, and the constructor hands it to the window
    /// through WEBVIEW2_PORT.
    /// </summary>
    private readonly string basis = $"http://127.0.0.1:{Hilfen.FreierPort()}/";
    /// <summary>
    /// No client timeout, since Rufen bounds its own wait and the event stream opened in the
    /// constructor stays open for the window's whole life.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Every parsed event-stream message lands here, replies and progress events alike, and Rufen
    /// sorts them by id.
    /// </summary>
    private readonly BlockingCollection<JsonNode> antworten = new();
    private SetupFenster? form;
    /// <summary>
    /// Last request id; ids start at 1 and grow by one per call.
    /// </summary>
    private int nr;

    public Fenster()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_PORT", new Uri(basis).Port.ToString());
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", "none");
        // The form is created on the UI thread itself, so form is set only once that thread runs,
        // which is why Dispose checks it for null.
        var ui = new Thread(() => { form = new SetupFenster(); Application.Run(form); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Stream? ereignisse = null;
        // Up to 60 tries, half a second apart (about 30 seconds), for the window's server to come
        // up.
        for (int i = 0; i < 60 && ereignisse == null; i++)
        {
            try { ereignisse = http.GetStreamAsync(basis + "__ereignisse").Result; }
            catch { Thread.Sleep(500); }
        }
        Task.Run(() =>
        {
            using var r = new StreamReader(ereignisse!);
            // Only server-sent-event data lines are kept, and the six characters of "data: " are
            // cut off before parsing.
            for (string? z; (z = r.ReadLine()) != null;)
                if (z.StartsWith("data: ")) antworten.Add(JsonNode.Parse(z.Substring(6))!);
        });
    }

    /// <summary>
    /// Messages read while waiting for a reply that are not that reply, in arrival order; they are
    /// collected only during Rufen calls.
    /// </summary>
    public List<JsonNode> Ereignisse { get; } = new();

    /// <summary>Sends {id, m, p} as the page does and gives the reply with that id.</summary>
    public JsonNode Rufen(string m, object? p = null)
    {
        var id = ++nr;
        http.PostAsync(basis + "__nachricht", new StringContent(JsonSerializer.Serialize(new { id, m, p }))).Wait();
        using var frist = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Take throws OperationCanceledException once three minutes pass with no matching reply.
        for (var a = antworten.Take(frist.Token); ; a = antworten.Take(frist.Token))
        {
            // A message with no id, or with another id, is kept as an event instead of being
            // dropped; for example, with nr at 2, a progress event followed by {id: 3} makes this
            // call return the second message and add the first to Ereignisse.
            if (a["id"]?.GetValue<int>() == id) return a;
            Ereignisse.Add(a);
        }
    }

    /// <summary>
    /// The form is closed through its own UI thread, and nothing happens if it was never created.
    /// </summary>
    public void Dispose() => form?.BeginInvoke(new Action(form.Close));
}

/// <summary>One Windows install (service mode, as under Mono), made from the setup page.</summary>
public sealed class Einrichtung : IDisposable
{
    /// <summary>
    /// A unique folder per fixture, so a run never meets an earlier install.
    /// </summary>
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "belravik-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = Hilfen.FreierPort();
    public readonly Fenster Fenster;
    public readonly JsonNode Antwort;
    internal readonly Konfig Eingerichtet;

    public Einrichtung()
    {
        // Node.js beside the running program, where the README's runs put it and Installieren takes it from.
        var node = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "laufzeit", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(node)!);
        // PATH is split at ':' as on Unix, and the first folder holding a node file gives the
        // copy; First throws when none has one, and the copy is made only when the target is
        // missing.
        if (!File.Exists(node))
            File.Copy(Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists), node);
        Fenster = new Fenster();
        // One install request in service mode without ffmpeg, made as the page makes it, and its
        // reply is kept for the tests.
        Antwort = Fenster.Rufen("windows", new { Ordner, Port, Modus = "dienst", Ffmpeg = false });
        // Read after the install so it reflects what the install saved.
        Eingerichtet = Konfig.Laden(null);
    }

    public string Adresse => "http://localhost:" + Port;

    public void Dispose() => Fenster.Dispose();
}

public sealed class WindowsTests(Einrichtung e) : IClassFixture<Einrichtung>
{
    /// <summary>
    /// Registry paths under HKEY_LOCAL_MACHINE for the autostart entry and the uninstall entry.
    /// </summary>
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelraVik";

    [Fact]
    public void EinrichtungVonDerSeite()
    {
        Assert.True(e.Antwort["ok"]!.GetValue<bool>(), e.Antwort.ToJsonString());
        Assert.Equal(e.Adresse, e.Antwort["ergebnis"]!["adresse"]!.GetValue<string>());
        Assert.True(File.Exists(Path.Combine(e.Ordner, "server", "server.js")));
        Assert.True(File.Exists(Path.Combine(e.Ordner, "laufzeit", "node.exe")));
        var k = e.Eingerichtet;
        Assert.Equal((e.Ordner, "dienst", e.Port, Programm.Version), (k.Ordner, k.Modus, k.Port, k.Version));
        using var run = Registry.LocalMachine.OpenSubKey(Run);
        Assert.EndsWith("--tray", (string)run!.GetValue("BelraVik")!);
        // Progress events reached Ereignisse while Rufen waited for the install reply, and one of
        // them must report 100 percent.
        Assert.Contains(e.Fenster.Ereignisse, x => x["ereignis"]?.GetValue<string>() == "schritt" && x["text"]!["prozent"]!.GetValue<int>() == 100);
        // a helper command that writes much error output ends, and its exit code comes back
        var befehl = Task.Run(() => Installieren.Befehl("sh", "-c \"head -c 300000 /dev/zero >&2; exit 5\"", null));
        // 300000 bytes on stderr is more than a pipe buffer usually holds, so a caller that does
        // not drain it would hang; the 30-second bound turns such a hang into a failure.
        Assert.True(befehl.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(5, befehl.Result);
    }

    [Fact]
    public void SeiteAntwortetUndMeldetFehler()
    {
        var info = e.Fenster.Rufen("info")["ergebnis"]!;
        Assert.Equal((e.Ordner, Programm.Version), (info["installiert"]!.GetValue<string>(), info["installierteVersion"]!.GetValue<string>()));
        var unbekannt = e.Fenster.Rufen("gibtsnicht");
        Assert.Equal((false, "Unbekannt: gibtsnicht"), (unbekannt["ok"]!.GetValue<bool>(), unbekannt["text"]!.GetValue<string>()));
        // An empty host must give a failure that carries a message, not a success.
        var ohneHost = e.Fenster.Rufen("sshTesten", new { Host = "" });
        Assert.False(ohneHost["ok"]!.GetValue<bool>());
        Assert.NotEmpty(ohneHost["text"]!.GetValue<string>());
    }

    [Fact]
    public void TrayHostetDenServer()
    {
        var k = Konfig.Laden(e.Ordner);
        // Login mode is saved first, so the tray started next hosts the server.
        k.Modus = "anmeldung";
        k.Speichern();
        var tray = Hilfen.Starten("mono", $"\"{Hilfen.Exe}\" --tray");
        var status = Hilfen.Warten(e.Adresse);
        // The tray is killed before the asserts so a failing check leaves no tray process behind,
        // and the server is then ended by the pid its status reports.
        tray.Kill();
        Assert.NotNull(status);
        Hilfen.Beenden(Hilfen.Pid(status));
        Assert.Equal(e.Port, status!["port"]!.GetValue<int>());
    }

    [Fact]
    public void DienstStartetUndStopptDenServer()
    {
        var sperre = Path.Combine(e.Ordner, "dienst.lock");
        // mono-service writes the service's process id to the lock file; sending kill to that id
        // stops the service, and Warten with an:false returns null once the address stops
        // answering.
        Hilfen.Starten("mono-service", $"-l:\"{sperre}\" -d:\"{e.Ordner}\" \"{Hilfen.Exe}\" --dienst").WaitForExit();
        Assert.NotNull(Hilfen.Warten(e.Adresse));
        Hilfen.Starten("kill", File.ReadAllText(sperre).Trim()).WaitForExit();
        Assert.Null(Hilfen.Warten(e.Adresse, an: false));
    }

    [Fact]
    public void OeffnenZeigtDieAdresse()
    {
        var ordner = Directory.CreateDirectory(Path.Combine(e.Ordner, "xdg")).FullName;
        // A fake xdg-open that writes its first argument to a file, so the address the program
        // opens can be read back.
        File.WriteAllText(Path.Combine(ordner, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {ordner}/geoeffnet\n");
        Hilfen.Starten("chmod", $"+x {ordner}/xdg-open").WaitForExit();
        Hilfen.Starten("mono", $"\"{Hilfen.Exe}\" --oeffnen", ordner).WaitForExit();
        // Polls up to 20 times, 250 ms apart (about five seconds), for the fake to write its file.
        for (int i = 0; i < 20 && !File.Exists(Path.Combine(ordner, "geoeffnet")); i++) Thread.Sleep(250);
        Assert.Equal(e.Adresse, File.ReadAllText(Path.Combine(ordner, "geoeffnet")).Trim());
    }

    [Fact]
    public void EntfernenRaeumtAuf()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "belravik-" + Guid.NewGuid().ToString("N"));
        // A configuration and registry entries pointing at the new folder, as an install writes
        // them, so the uninstaller acts on this folder.
        new Konfig { Ordner = ordner }.Speichern();
        Registrieren(ordner);
        // login mode: the user may change the server folder, so its cloud script is not run by the uninstaller
        Directory.CreateDirectory(Path.Combine(ordner, "server"));
        File.WriteAllText(Path.Combine(ordner, "server", "cloud-trennen.js"), "");
        Directory.CreateDirectory(Path.Combine(ordner, "laufzeit"));
        // The fake node.exe touches a marker beside the folder whenever it runs, so a missing
        // marker shows that the cloud script was not run.
        File.WriteAllText(Path.Combine(ordner, "laufzeit", "node.exe"), $"#!/bin/sh\ntouch {ordner}.getrennt\n");
        Hilfen.Starten("chmod", $"+x {ordner}/laufzeit/node.exe").WaitForExit();
        try
        {
            Hilfen.Starten("mono", $"\"{Hilfen.Exe}\" --entfernen --still", Path.Combine(Hilfen.Repo, "stubs", "windows")).WaitForExit();
            using (var run = Registry.LocalMachine.OpenSubKey(Run)) Assert.Null(run?.GetValue("BelraVik"));
            using (var u = Registry.LocalMachine.OpenSubKey(Uninstall)) Assert.Null(u);
            // Waits up to 40 times 250 ms (about ten seconds) for the folder to be removed.
            for (int i = 0; i < 40 && Directory.Exists(ordner); i++) Thread.Sleep(250);
            Assert.False(Directory.Exists(ordner));
            Assert.False(File.Exists(ordner + ".getrennt"));
        }
        finally { Registrieren(e.Ordner); }
    }

    // What Installieren.Ausfuehren writes for an installed folder.
    private static void Registrieren(string ordner)
    {
        using (var run = Registry.LocalMachine.CreateSubKey(Run)) run.SetValue("BelraVik", $"\"{ordner}/BelraVik.exe\" --tray");
        using (var u = Registry.LocalMachine.CreateSubKey(Uninstall)) u.SetValue("InstallLocation", ordner);
    }

    [Fact]
    public void LaufStartetNeuUndWarnt()
    {
        var k = Konfig.Laden(e.Ordner);
        k.Port = Hilfen.FreierPort();
        var adresse = "http://localhost:" + k.Port;
        // Meldung messages are collected in order, and the test counts them to tell the warnings
        // apart.
        var lauf = new Lauf(k);
        var meldungen = new List<string>();
        lauf.Meldung += meldungen.Add;

        lauf.Start();
        var erster = Hilfen.Pid(Hilfen.Warten(adresse));
        // A requested restart must give a new server process and no warning.
        lauf.NeuStarten();
        var zweiter = Hilfen.Pid(Hilfen.Warten(adresse));
        Assert.NotEqual(erster, zweiter);
        Assert.Empty(meldungen);

        // ended unasked: a warning, and it starts again
        Hilfen.Beenden(zweiter);
        // Waits for an answer with a process id other than the killed one, so a last answer from
        // the old process is not taken.
        var dritter = Hilfen.Pid(Hilfen.Warten(adresse, bis: s => Hilfen.Pid(s) != zweiter));
        Assert.NotEqual(zweiter, dritter);
        Assert.Single(meldungen);

        lauf.Stop();
        Assert.Null(Hilfen.Warten(adresse, an: false));

        // a port that another program holds
        var fremd = new TcpListener(IPAddress.Any, k.Port);
        fremd.Start();
        try
        {
            lauf.Start();
            Assert.Contains(k.Port.ToString(), meldungen[1]);
        }
        finally
        {
            // Stopped in finally, so neither the program nor the listener keeps the port after a
            // failed assert.
            lauf.Stop();
            fremd.Stop();
        }
    }
}
