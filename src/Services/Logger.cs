using System.IO;
using System.Text;

namespace AppDashboard.Services;

/// <summary>
/// The program's activity log: one file a day, <c>concierge-yyyy-MM-dd.log</c> in
/// <see cref="Directory"/>, one line per entry with the time, level, source and message.
/// The web portal tails today's file and the tray's "View logs" opens the folder.
/// </summary>
public static class Logger
{
    /// <summary>
    /// One writer at a time, so lines from different threads never interleave.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>%LOCALAPPDATA%\ClinicConcierge\logs - stays on this PC.</summary>
    public static string Directory => Path.Combine(AppPaths.Local, "logs");

    public static void Info(string message, string? source) => Write(LogLevel.Info, message, source);
    public static void Warn(string message, string? source) => Write(LogLevel.Warn, message, source);
    public static void Error(string message, string? source) => Write(LogLevel.Error, message, source);

    /// <summary>
    /// Appends one whole line. The file is opened per line with FileShare.ReadWrite, so the portal
    /// (and a second process of ours) can read or append while it is open. A failed write is
    /// dropped: logging never stops the caller.
    /// </summary>
    private static void Write(LogLevel level, string message, string? source)
    {
        try
        {
            var now = DateTime.Now;
            // Line breaks inside a message are flattened, so every entry stays one line.
            string text = (message ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            string line = $"{now:yyyy-MM-dd HH:mm:ss} {level.ToString().ToUpperInvariant(),-5} "
                + (string.IsNullOrEmpty(source) ? "" : $"[{source}] ") + text + Environment.NewLine;
            byte[] bytes = Encoding.UTF8.GetBytes(line);

            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                using var fs = new FileStream(Path.Combine(Directory, $"concierge-{now:yyyy-MM-dd}.log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                fs.Write(bytes, 0, bytes.Length);
            }
        }
        catch { /* no disk, no folder, no rights: the entry is lost */ }
    }
}
