using System.IO;

namespace GarriNex.SecurePlayer;

/// <summary>
/// The diagnostics log behind the support report, kept in the player's own folder. It is written
/// from catch blocks and from background threads, so every call takes one lock and none of them
/// ever throws.
/// </summary>
internal static class StartupDiagnostics
{
    private static readonly object Gate = new();

    /// <summary>The player's folder, shared with the installation id, the settings, the launch
    /// sentinel and the WebView profiles.</summary>
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriNexAcademy", "SecurePlayer");

    private static string LogPath => Path.Combine(Folder, "diagnostics.log");

    internal static void Info(string area, string message) => Append(area, message);

    internal static void Record(string area, Exception error)
        => Append(area, $"{error.GetType().FullName} 0x{error.HResult:X8} {error.Message}");

    /// <summary>The last lines of the log, oldest first; none when nothing was written yet.</summary>
    internal static string[] Tail(int count)
    {
        try
        {
            lock (Gate)
                return File.Exists(LogPath) ? File.ReadLines(LogPath).TakeLast(count).ToArray() : [];
        }
        catch { return []; }
    }

    private static void Append(string area, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // One entry per line, so Tail counts entries even when a message spans lines.
                File.AppendAllText(LogPath,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{area}] {message.ReplaceLineEndings(" ")}{Environment.NewLine}");
            }
        }
        catch { /* the log must never be the reason something fails */ }
    }
}
