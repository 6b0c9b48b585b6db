using System.IO;
using System.Windows.Interop;
using System.Windows.Media;

namespace GarriNex.SecurePlayer.Platform;

/// <summary>Le chemin d'affichage, décidé avant que la fenêtre existe. Un ordinateur sans
/// accélération matérielle fonctionnelle fait s'effondrer un pilote graphique à un endroit où
/// aucun bloc try/catch ne l'attrape : la seule parade est de ne pas prendre ce chemin.
///
/// Le signe est une ligne écrite au démarrage et retirée une fois la fenêtre affichée : une mort
/// brutale ne déclenche aucun événement, et c'est précisément le cas d'un pilote graphique. Le
/// mémoriser rend la décision durable, car sans cela l'application replongerait dans le même
/// effondrement à chaque ouverture.</summary>
internal static class GraphicsMode
{
    /// <summary>
    /// The sentinel lives in the diagnostics folder, so it sits next to the settings and the log.
    /// </summary>
    private static string SentinelPath => Path.Combine(StartupDiagnostics.Folder, "launch.pending");

    internal static bool IsSoftware { get; private set; }
    internal static string Reason { get; private set; } = "gpu";
    /// <summary>
    /// The tier is held in the high word, so 0x00020000 shifted right by 16 gives tier 2.
    /// </summary>
    internal static int Tier => RenderCapability.Tier >> 16;

    /// <summary>
    /// Must run before any window exists, because ProcessRenderMode has to be set first. The first
    /// matching reason wins: argument, then environment, then setting, then crash, then tier 0.
    /// </summary>
    internal static void Apply(PlayerSettings settings, string[] args)
    {
        // Un signe restant signifie que la tentative précédente ne s'est pas terminée : c'est
        // précisément le cas des ordinateurs qui meurent dans le pilote graphique.
        var crashed = File.Exists(SentinelPath);

        if (args.Any(a => a.Equals("--safe-graphics", StringComparison.OrdinalIgnoreCase)))
            Use("argument");
        else if (Environment.GetEnvironmentVariable("GARRINEX_SAFE_GRAPHICS") == "1")
            Use("environment");
        else if (settings.SafeGraphics)
            Use(settings.SafeGraphicsReason ?? "setting");
        else if (crashed)
        {
            // La session précédente n'a pas abouti : le GPU n'est pas un chemin sûr sur cette
            // machine, et le mémoriser évite d'y replonger au prochain démarrage.
            RememberSoftware(settings, "previous-launch");
            Use("previous-launch");
        }
        else if (Tier == 0)
            Use("tier0");

        StartupDiagnostics.Info("render", IsSoftware ? "software-" + Reason : "gpu-tier" + Tier);

        try
        {
            Directory.CreateDirectory(StartupDiagnostics.Folder);
            // This is written on every launch, including software ones. If the write fails, a
            // crash of this session will go unnoticed next time.
            File.WriteAllText(SentinelPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch { /* le diagnostic ne doit jamais empêcher d'ouvrir */ }
    }

    private static void Use(string reason)
    {
        IsSoftware = true;
        Reason = reason;
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    /// <summary>Appelé une fois la fenêtre affichée : la session est bonne, le prochain démarrage
    /// peut de nouveau utiliser le GPU s'il le peut.</summary>
    internal static void MarkLaunchHealthy()
    {
        try { if (File.Exists(SentinelPath)) File.Delete(SentinelPath); }
        catch { }
    }

    internal static void RememberSoftware(PlayerSettings settings, string reason)
    {
        settings.SafeGraphics = true;
        settings.SafeGraphicsReason = reason;
        // If the save fails, the error is only recorded. The sentinel is still there, so the next
        // launch takes the crash path again.
        settings.Save();
    }
}
