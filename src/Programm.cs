using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

namespace BelraVik;

/// <summary>Start des Programms und was alle Teile brauchen: Sprache, Version, Ressourcen, Symbol, Öffnen.</summary>
internal static class Programm
{
    public static bool Deutsch => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    public static string T(string de, string en) => Deutsch ? de : en;

    public static string Version { get; } = typeof(Programm).Assembly.GetName().Version!.ToString(3);

    public static Stream? Ressource(string name) => typeof(Programm).Assembly.GetManifestResourceStream(name);

    public static Icon Symbol() => new(Ressource("BelraVik.ico")!);

    public static void Oeffnen(string ziel)
    {
        try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); }
        catch { /* kein Programm dafür */ }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--tray")) Tray.Starten();
        else if (args.Contains("--dienst")) ServiceBase.Run(new Dienst());
        else if (args.Contains("--oeffnen")) Oeffnen(Konfig.Laden(null).Adresse);
        else if (!Administrator())
        {
            // Einrichtung und Entfernen brauchen Administratorrechte, das Symbol im Infobereich nicht:
            // darum bleibt das Manifest asInvoker und nur diese beiden starten sich erhöht neu.
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, string.Join(" ", args)) { UseShellExecute = true, Verb = "runas" }); }
            catch { /* abgelehnt */ }
        }
        else if (args.Contains("--entfernen")) Installieren.Entfernen(args.Contains("--still"));
        else
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupFenster());
        }
    }

    private static bool Administrator() => Environment.OSVersion.Platform != PlatformID.Win32NT
        || new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
}
