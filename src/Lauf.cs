using System.Diagnostics;
using static BelraVik.Programm;

namespace BelraVik;

/// <summary>Hostet den Server (laufzeit/node.exe server/server.js) und startet ihn wieder, wenn er unerwartet endet.</summary>
internal sealed class Lauf
{
    private readonly Konfig k;
    private Process? prozess;
    private bool angehalten = true;

    public event Action<string>? Meldung;

    public Lauf(Konfig k) => this.k = k;

    public void Start()
    {
        lock (this)
        {
            if (prozess != null) return;
            angehalten = false;
            if (!Installieren.PortFrei(k.Port, k.Ordner))
                Meldung?.Invoke(T($"Port {k.Port} ist von einem anderen Programm belegt.", $"Port {k.Port} is used by another program."));
            var s = new ProcessStartInfo(Path.Combine(k.Ordner, "laufzeit", "node.exe"), Path.Combine("server", "server.js"))
            {
                WorkingDirectory = k.Ordner,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            s.Environment["LANVEDOR_MEDIA_PORT"] = k.Port.ToString();
            s.Environment["LANVEDOR_MEDIA_DATEN"] = Konfig.Datenordner;
            var p = new Process { StartInfo = s, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) => { if (e.Data != null) Protokoll.Schreiben(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Protokoll.Schreiben(e.Data); };
            p.Exited += (_, _) => Beendet(p);
            try
            {
                p.Start();
            }
            catch (Exception ex)
            {
                Protokoll.Schreiben("Start: " + ex.Message);
                Meldung?.Invoke(T("LANVEDOR Media startet nicht: ", "LANVEDOR Media does not start: ") + ex.Message);
                return;
            }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            prozess = p;
            Protokoll.Schreiben($"Server gestartet (Port {k.Port}, PID {p.Id})");
        }
    }

    private void Beendet(Process p)
    {
        lock (this)
        {
            if (prozess != p) return;
            prozess = null;
            if (angehalten) return;
        }
        Protokoll.Schreiben("Server unerwartet beendet (Code " + p.ExitCode + ")");
        Meldung?.Invoke(T("LANVEDOR Media wurde unerwartet beendet und startet neu.", "LANVEDOR Media stopped unexpectedly and is restarting."));
        Task.Delay(3000).ContinueWith(_ => { if (!angehalten) Start(); });
    }

    public void Stop()
    {
        Process? p;
        lock (this)
        {
            angehalten = true;
            p = prozess;
            prozess = null;
        }
        if (p == null) return;
        try { p.Kill(true); p.WaitForExit(5000); } catch { /* schon weg */ }
        Protokoll.Schreiben("Server angehalten");
    }

    public void NeuStarten()
    {
        Stop();
        Start();
    }
}
