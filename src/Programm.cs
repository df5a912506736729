using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

namespace BelraVik;

/// <summary>Start des Programms und was alle Teile brauchen: Sprache, Version, Ressourcen, Symbol, Öffnen.</summary>
internal static class Programm
{
    private static readonly Dictionary<string, Assembly?> Bibliotheken = new();

    // Die Bibliotheken sind in die exe eingebettet, damit sie allein in den Programmordner kopiert werden kann.
    private static Assembly? Bibliothek(object? _, ResolveEventArgs e)
    {
        var name = new AssemblyName(e.Name).Name + ".dll";
        lock (Bibliotheken)
        {
            if (Bibliotheken.TryGetValue(name, out var geladen)) return geladen;
            using var s = Ressource(name);
            var bytes = new MemoryStream();
            s?.CopyTo(bytes);
            return Bibliotheken[name] = s == null ? null : Assembly.Load(bytes.ToArray());
        }
    }

    public static bool Deutsch => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    public static string T(string de, string en) => Deutsch ? de : en;

    public static string Version { get; } = typeof(Programm).Assembly.GetName().Version!.ToString(3);

    public static Stream? Ressource(string name) => typeof(Programm).Assembly.GetManifestResourceStream(name);

    public static Icon Symbol() => new(Ressource("BelraVik.ico")!);

    public static void Oeffnen(string ziel)
    {
        // Monos Shell-Öffnen findet unter Linux kein Programm: dort öffnet xdg-open.
        try { Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(ziel) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + ziel + "\"")); }
        catch { /* kein Programm dafür */ }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.AssemblyResolve += Bibliothek;
        Starten(args);
    }

    private static void Starten(string[] args)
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
