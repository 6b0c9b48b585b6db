/*
 * Builds a plain-text support report about the machine and the player's state, reading
 * GraphicsMode, CaptureProtection, EnvironmentChecks and StartupDiagnostics. The application
 * folder is masked when it lies in the user's profile.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using GarriNex.SecurePlayer.Security;
using GarriNex.SecurePlayer.Services;

namespace GarriNex.SecurePlayer.Platform;

/// <summary>Ce qu'il faut savoir de l'ordinateur pour aider, sans chemin personnel : le dossier
/// de l'application est abrégé lorsqu'il se trouve dans le profil de l'utilisateur.</summary>
internal static class SystemReport
{
    /// <summary>Version de Windows au sens de l'utilisateur, lue dans le Registre : le numéro de
    /// build seul ne distingue pas Windows 11 de Windows 10.</summary>
    internal static string WindowsLabel()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var build = Environment.OSVersion.Version.Build;
            // The family comes from the build number alone: 22000 or higher reads as Windows 11,
            // anything lower as Windows 10. Edition and version come from the registry.
            var family = build >= 22000 ? "Windows 11" : "Windows 10";
            var edition = key?.GetValue("EditionID") as string;
            var version = key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string;
            var ubr = key?.GetValue("UBR");
            // Null parts interpolate as empty text and leave double spaces, which Replace turns
            // into single ones. With build 22631 and a UBR of 1234, the tail reads "(build
            // 22631.1234)".
            return $"{family} {edition} {version} (build {build}{(ubr is null ? "" : "." + ubr)})".Replace("  ", " ");
        }
        catch { return Environment.OSVersion.VersionString; }
    }

    internal static string Build(Window? window)
    {
        // The scale is the horizontal transform to device pixels, so 1.5 prints as "150 %". It
        // falls back to 1.0 when there is no window, presentation source or composition target.
        var scale = window is null ? 1.0
            : PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var text = new System.Text.StringBuilder();
        text.AppendLine($"GarriNex Secure Player {SecureVideoApi.AppVersion}");
        text.AppendLine($"Windows : {WindowsLabel()}");
        text.AppendLine($"Architecture : système {RuntimeInformation.OSArchitecture}, application {RuntimeInformation.ProcessArchitecture}");
        text.AppendLine($"Composant vidéo WebView2 : {WebView2Runtime.InstalledVersion() ?? "absent"}");
        text.AppendLine($"Affichage : {(GraphicsMode.IsSoftware ? $"compatible (logiciel, {GraphicsMode.Reason})" : "accéléré (GPU)")}, niveau {GraphicsMode.Tier}, échelle {scale * 100:0} %");
        text.AppendLine($"Écrans : {SystemParameters.PrimaryScreenWidth:0}×{SystemParameters.PrimaryScreenHeight:0} (principal), bureau virtuel {SystemParameters.VirtualScreenWidth:0}×{SystemParameters.VirtualScreenHeight:0}");
        text.AppendLine($"Protection vidéo : {CaptureProtection.LastLevel switch { CaptureProtectionLevel.Excluded => "exclue des captures", CaptureProtectionLevel.BlackInCapture => "noire dans les captures", _ => "pas encore activée" }}");
        text.AppendLine($"Lecture autorisée sur cette session : {(EnvironmentChecks.PlaybackDenialReason() is null ? "oui" : "non")}");
        var folder = AppContext.BaseDirectory;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A folder under local app data keeps only the part after %LOCALAPPDATA%. Any other folder
        // inside the user profile is replaced entirely by a placeholder.
        if (folder.StartsWith(local, StringComparison.OrdinalIgnoreCase))
            folder = "%LOCALAPPDATA%" + folder[local.Length..];
        else if (folder.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            folder = "(dossier personnel)";
        text.AppendLine($"Dossier : {folder}");
        text.AppendLine();
        text.AppendLine("Journal récent :");
        // The report ends with the 25 most recent diagnostic lines, copied as they are.
        foreach (var line in StartupDiagnostics.Tail(25)) text.AppendLine(line);
        return text.ToString();
    }
}
