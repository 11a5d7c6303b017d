/*
 * Attaches the process to its parent's console the first time anything is written, then sends
 * standard output and error through auto-flushing UTF-8 writers that emit no byte order mark.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace FreeVideoConverter.Diagnostics;

internal static class CliConsole
{
    /// <summary>
    /// Win32 value that asks AttachConsole for the parent process's console.
    /// </summary>
    private const uint AttachParentProcess = 0xFFFFFFFF;
    private static bool _initialized;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    public static void Attach()
    {
        EnsureAttached();
    }

    public static void WriteOut(string value)
    {
        EnsureAttached();
        Console.Out.WriteLine(value);
    }

    public static void WriteError(string value)
    {
        EnsureAttached();
        Console.Error.WriteLine(value);
    }

    private static void EnsureAttached()
    {
        if (_initialized) return;
        // The flag is set before the attempt, so a failed attach or encoding setup is never
        // retried and later calls only write.
        _initialized = true;
        try { AttachConsole(AttachParentProcess); } catch { }
        try
        {
            var utf8 = new System.Text.UTF8Encoding(false);
            Console.OutputEncoding = utf8;
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
        }
        catch { }
    }
}
