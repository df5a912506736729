using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BelraVik;

/// <summary>Was neuere .NET-Versionen mitbringen und net48 fehlt, mit demselben Verhalten.</summary>
internal static class Net48
{
    extension(Environment)
    {
        /// <summary>Pfad der gestarteten Programmdatei (unter Mono die .exe, nicht mono selbst).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;

        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    /// <summary>net48 kennt kein Beenden des ganzen Prozessbaums: beendet den Prozess selbst.</summary>
    public static void Kill(this Process p, bool entireProcessTree) => p.Kill();

    public static Task<int> ReadAsync(this Stream s, byte[] buffer) => s.ReadAsync(buffer, 0, buffer.Length);

    public static Task WriteAsync(this Stream s, ReadOnlyMemory<byte> buffer) =>
        MemoryMarshal.TryGetArray(buffer, out var teil) ? s.WriteAsync(teil.Array!, teil.Offset, teil.Count) : s.WriteAsync(buffer.ToArray(), 0, buffer.Length);

    public static string[] Split(this string s, char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

    public static string[] Split(this string s, char separator, int count) => s.Split(new[] { separator }, count);
}
