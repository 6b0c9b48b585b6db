using System.Runtime.CompilerServices;
using GarriNex.SecurePlayer;

// The tests share one log and one profile folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarriNex.SecurePlayer.Tests;

/// <summary>Points the player's folder and the temp path into a fresh temporary folder before any
/// test runs, so that no test touches the real profile.</summary>
internal static class TemporaryProfile
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "garrinex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Redirect()
    {
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        if (!StartupDiagnostics.Folder.StartsWith(Root, StringComparison.Ordinal) || !Path.GetTempPath().StartsWith(Root, StringComparison.Ordinal))
            throw new InvalidOperationException("The player's folders could not be moved under " + Root + "; the tests run on Linux only.");
    }
}
