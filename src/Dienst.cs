using System.ServiceProcess;

namespace BelraVik;

/// <summary>Der Windows-Dienst „BelraVik“: hostet den Server im Dienstmodus.</summary>
internal sealed class Dienst : ServiceBase
{
    private Lauf? lauf;

    public Dienst() => ServiceName = "BelraVik";

    protected override void OnStart(string[] args)
    {
        lauf = new Lauf(Konfig.Laden(null));
        lauf.Meldung += Protokoll.Schreiben;
        lauf.Start();
    }

    protected override void OnStop() => lauf?.Stop();
}
