using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace GarriNex.SecurePlayer.Platform;

/// <summary>The only browser engine we accept: the Microsoft Evergreen runtime.</summary>
internal static class WebView2Runtime
{
    const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    internal static string? InstalledVersion()
    {
        // A missing runtime or a failed probe both return null, which callers treat as "not
        // installed".
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception error) { StartupDiagnostics.Record("webview2-version", error); return null; }
    }

    /// <summary>Our own profile folder, outside Program Files and outside any dump directory.</summary>
    internal static string ProfilesRoot => Path.Combine(StartupDiagnostics.Folder, "WebView");

    /// <summary>
    /// A fresh GUID with no dashes per call, so two player instances never share a profile folder.
    /// </summary>
    internal static string NewProfileFolder()
        => Path.Combine(ProfilesRoot, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Deletes every profile folder left under the profile roots. Folders that are still locked
    /// are skipped and tried again next time.
    /// </summary>
    internal static void DeleteStaleProfiles()
    {
        // The temp root is swept too, so profiles left there are removed along with those under
        // ProfilesRoot.
        foreach (var root in new[] { ProfilesRoot, Path.Combine(Path.GetTempPath(), "GarriNexSecurePlayer") })
        {
            try { if (!Directory.Exists(root)) continue;
                foreach (var folder in Directory.EnumerateDirectories(root))
                {
                    // Each folder is deleted on its own so one locked profile does not stop the
                    // rest from being removed.
                    try { Directory.Delete(folder, recursive: true); } catch { /* locked: next time */ }
                }
            }
            catch { /* Antivirus lock or ACL quirks: sweeping is a courtesy */ }
        }
    }

    internal static Task<CoreWebView2Environment> CreateEnvironmentAsync(string profileFolder) =>
        CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, profileFolder,
            new CoreWebView2EnvironmentOptions { Language = "fr-FR" });

    /// <summary>
    /// Silent user-mode install. Returns when the runtime is usable or can never be.
    /// </summary>
    internal static async Task<bool> InstallAsync(IProgress<string> progress)
    {
        var folder = Path.Combine(Path.GetTempPath(), "GarriNexSetup");
        Directory.CreateDirectory(folder);
        var setup = Path.Combine(folder, "MicrosoftEdgeWebview2Setup.exe");

        progress.Report("Téléchargement du composant vidéo Microsoft…");
        using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            await File.WriteAllBytesAsync(setup, await client.GetByteArrayAsync(BootstrapperUrl));

        if (!IsSignedByMicrosoft(setup))
            throw new InvalidDataException("Le fichier téléchargé n’est pas signé par Microsoft. Installation annulée.");

        progress.Report("Installation du composant vidéo… Suivez la fenêtre Microsoft.");
        using var process = Process.Start(new ProcessStartInfo(setup, "/install") { UseShellExecute = true })
            ?? throw new InvalidOperationException("L’installation n’a pas pu démarrer.");
        // WaitAsync throws TimeoutException after 15 minutes but leaves the installer running; the
        // exit code is never read, so success is judged only by the version check below.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(15));
        try { File.Delete(setup); } catch { /* leaving a 2 Mo bootstrapper behind is fine */ }

        // The installer's own result is not trusted: the runtime counts as usable only if the
        // engine now reports a version.
        return InstalledVersion() is not null;
    }

    static bool IsSignedByMicrosoft(string path)
    {
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // The signature must still cover the file, the subject must name Microsoft and the
            // chain must validate; any exception, including an unsigned file, yields false and so
            // cancels the install.
            return Security.Authenticode.IsIntact(path)
                && certificate.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal)
                && certificate.Verify();
        }
        catch { return false; }
    }
}
