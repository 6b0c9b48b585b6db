using System.Runtime.InteropServices;

namespace GarriNex.SecurePlayer.Security;

public static class CaptureProtection
{
    private const uint WdaNone = 0x00000000;
    private const uint WdaMonitor = 0x00000001;
    /// <summary>
    /// This is tried first. When it does not take, Protect falls back to WdaMonitor.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x00000011;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint windowHandle, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowDisplayAffinity(nint windowHandle, out uint affinity);

    /// <summary>Niveau réellement en vigueur établi par la dernière passe — le rapport
    /// d'assistance le lit là au lieu d'interroger l'API.</summary>
    public static CaptureProtectionLevel LastLevel { get; private set; }

    /// <summary>Applique la meilleure protection disponible et annonce ce qui a vraiment pris :
    /// l'exclusion de capture n'existe que depuis Windows 10 2004, un poste plus ancien retombe donc
    /// sur le mode « moniteur », plus grossier.</summary>
    public static CaptureProtectionLevel Protect(nint windowHandle)
    {
        // A zero handle returns None without updating LastLevel, so the report keeps the previous
        // value.
        if (windowHandle == IntPtr.Zero) return CaptureProtectionLevel.None;
        var level = TrySet(windowHandle, WdaExcludeFromCapture) ? CaptureProtectionLevel.Excluded
                  : TrySet(windowHandle, WdaMonitor) ? CaptureProtectionLevel.BlackInCapture
                  : CaptureProtectionLevel.None;
        // Clear never resets this, so after Clear the report still shows the last level that was
        // applied.
        LastLevel = level;
        return level;
    }

    /// <summary>Vrai dès qu'une protection a pris.</summary>
    public static bool ProtectWindow(nint windowHandle) => Protect(windowHandle) != CaptureProtectionLevel.None;

    public static void Clear(nint windowHandle)
    {
        if (windowHandle != IntPtr.Zero) SetWindowDisplayAffinity(windowHandle, WdaNone);
    }

    /// <summary>
    /// The affinity is read back to report what is actually in force rather than what was
    /// requested. A call that reports success but stores another value counts as a failure.
    /// </summary>
    private static bool TrySet(nint handle, uint affinity)
        => SetWindowDisplayAffinity(handle, affinity)
            && GetWindowDisplayAffinity(handle, out var actual) && actual == affinity;
}
