namespace BelraVik;

/// <summary>Das Protokoll im Datenordner; Schreiben wirft nie.</summary>
internal static class Protokoll
{
    public static string Datei => Path.Combine(Konfig.Datenordner, "protokoll.txt");

    private static readonly object Sperre = new();

    public static void Schreiben(string text)
    {
        try
        {
            lock (Sperre)
            {
                Directory.CreateDirectory(Konfig.Datenordner);
                File.AppendAllText(Datei, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
            }
        }
        catch { /* das Protokoll darf nichts aufhalten */ }
    }
}
