using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace GarriNex.SecurePlayer.Services;

internal static class Updater
{
    internal static string InstallerUrl(string version)
        => "https://updates.example/downloads/GarriNexSecurePlayer-Setup-"
         + Uri.EscapeDataString(version) + ".exe?v=" + Uri.EscapeDataString(version);

    /// <summary>Télécharge l'installeur dans un dossier temporaire propre à l'application, puis
    /// vérifie qu'il s'agit d'un vrai installeur, signé par l'éditeur du lecteur, avant de le rendre.</summary>
    internal static async Task<string> DownloadAsync(string version,
        IProgress<double> progress, CancellationToken cancellation)
    {
        var folder = Path.Combine(Path.GetTempPath(), "GarriNexSetup");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "GarriNexSecurePlayer-Setup-" + version + ".exe");
        // Without a timeout, a large download is not cut off after HttpClient's default 100
        // seconds. Only cancellation stops it.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await client.GetAsync(InstallerUrl(version),
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, total stays 0 and no progress is reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellation))
        await using (var destination = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            long read = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, cancellation)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, count), cancellation);
                read += count;
                // For example, 40,000,000 bytes read out of 80,000,000 reports 0.5.
                if (total > 0) progress.Report((double)read / total);
            }
        }
        // Un installeur réel pèse plusieurs mégaoctets et porte la signature MZ du
        // PE : une réponse trop courte ou sans ce marqueur n'est jamais exécutée, pas plus
        // qu'un fichier dont la signature n'est pas intacte ou vient d'un autre éditeur que
        // celui du lecteur en cours.
        using var check = File.OpenRead(target);
        // The checks run in this order: at least 1,000,000 bytes, then "MZ" as the first two
        // bytes, then a signature, then the same publisher as the running executable. An unsigned
        // running executable yields a null publisher, so every download is then rejected.
        if (check.Length < 1_000_000 || check.ReadByte() != 'M' || check.ReadByte() != 'Z'
            || Security.Authenticode.Publisher(target) is not { } publisher
            || publisher != Security.Authenticode.Publisher(Environment.ProcessPath))
            throw new InvalidDataException("Le fichier de mise à jour reçu est invalide.");
        return target;
    }

    /// <summary>Lance l'installeur en mode silencieux.</summary>
    internal static void RunInstaller(string path)
    {
        // Since the installer runs silently, the file must have passed DownloadAsync's checks
        // first.
        Process.Start(new ProcessStartInfo(path,
            "/SILENT /SP- /SUPPRESSMSGBOXES /NOCANCEL /FORCECLOSEAPPLICATIONS /NORESTART")
        { UseShellExecute = true });
    }

    internal static void OpenInBrowser(string version)
    {
        // This opens the installer URL in the default browser. A failure is only logged.
        try { Process.Start(new ProcessStartInfo(InstallerUrl(version)) { UseShellExecute = true }); }
        catch (Exception exception) { StartupDiagnostics.Record("update-browser", exception); }
    }
}
