namespace GarriNex.SecurePlayer.Security;

/// <summary>
/// How the window hides from screen capture.
/// </summary>
public enum CaptureProtectionLevel
{
    /// <summary>Visible to capture, as before.</summary>
    None,
    /// <summary>The window paints black in any screenshot or recording.</summary>
    BlackInCapture,
    /// <summary>The window is filtered out of screenshots and recordings entirely (Windows 10 2004+).</summary>
    Excluded
}
