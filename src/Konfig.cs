using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BelraVik;

/// <summary>Die Einrichtung dieses PCs, gespeichert als einrichtung.json im Programmordner.</summary>
internal sealed class Konfig
{
    private const string DateiName = "einrichtung.json";
    private static readonly JsonSerializerOptions JO = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };

    public string Modus { get; set; } = "anmeldung";
    public int Port { get; set; } = 8420;
    public string Ordner { get; set; } = Programmordner;
    public string? Version { get; set; }

    [JsonIgnore] public string Adresse => "http://localhost:" + Port;

    public static string StandardOrdner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BelraVik");
    /// <summary>Die Daten des Servers (Benutzer, Bibliotheken, Cover).</summary>
    public static string Datenordner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelraVik");
    public static string Programmordner => Path.GetDirectoryName(Environment.ProcessPath)!;

    /// <summary>Der eingerichtete Ordner: laut Deinstallationseintrag, sonst dieser Programmordner – sofern dort eingerichtet.</summary>
    public static string? InstallierterOrdner()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelraVik");
            if (k?.GetValue("InstallLocation") is string o && File.Exists(Path.Combine(o, DateiName))) return o;
        }
        catch { /* keine Registrierung */ }
        return File.Exists(Path.Combine(Programmordner, DateiName)) ? Programmordner : null;
    }

    public static Konfig Laden(string? ordner)
    {
        ordner ??= InstallierterOrdner() ?? Programmordner;
        var datei = Path.Combine(ordner, DateiName);
        var k = File.Exists(datei) ? JsonSerializer.Deserialize<Konfig>(File.ReadAllText(datei), JO)! : new Konfig();
        k.Ordner = ordner;
        return k;
    }

    public void Speichern()
    {
        Directory.CreateDirectory(Ordner);
        File.WriteAllText(Path.Combine(Ordner, DateiName), JsonSerializer.Serialize(this, JO));
    }
}
