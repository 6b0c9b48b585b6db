using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace GarriNex.SecurePlayer;

internal static class WindowActivation
{
    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint windowHandle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint windowHandle);

    /// <summary>Brings the window of the other running player forward when its pipe could not be
    /// reached. False when no such window exists or it could not be brought forward.</summary>
    internal static bool RestoreRunningPlayer()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            var handle = Process.GetProcessesByName(current.ProcessName)
                .Where(process => process.Id != current.Id)
                .Select(process => process.MainWindowHandle)
                .FirstOrDefault(window => window != IntPtr.Zero);
            if (handle == IntPtr.Zero) return false;
            if (IsIconic(handle)) ShowWindow(handle, SwRestore);
            return SetForegroundWindow(handle);
        }
        // The other process may exit between the lookup and the calls.
        catch { return false; }
    }

    /// <summary>Shrinks the window to the primary work area where needed and centres it there, so
    /// that a small or scaled screen never opens it partly off screen.</summary>
    internal static void FitInitialWindow(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Width = Math.Min(window.Width, area.Width);
        window.Height = Math.Min(window.Height, area.Height);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }
}
