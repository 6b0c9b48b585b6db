/*
 * Decides whether protected playback may start, refusing with a user-facing message when a
 * debugger is attached or the session is remote. The debugger check runs first, so its message
 * wins when both apply.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarriNex.SecurePlayer.Security;

public static class EnvironmentChecks
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private const int SmRemoteSession = 0x1000;

    /// <summary>Motif de refus de lecture, ou <c>null</c> si tout va bien.</summary>
    public static string? PlaybackDenialReason()
    {
        if (Debugger.IsAttached)
            return "Un débogueur est actif sur ce PC. La lecture protégée est désactivée.";
        if (GetSystemMetrics(SmRemoteSession) != 0)
            return "La lecture n’est pas disponible dans une session Bureau à distance. Ouvrez GarriNex directement sur ce PC.";
        return null;
    }
}
