using System.Runtime.CompilerServices;
using GarriNex.SecurePlayer;

// The tests share one log and one profile folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarriNex.SecurePlayer.Tests;

/// <summary>Points the player's folder and the temp path into a fresh temporary folder before any
/// test runs, so that no test touches the real profile.</summary>
internal static class TemporaryProfile
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var root = Path.Combine(Path.GetTempPath(), "garrinex-tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(root, "tmp"));
        if (!StartupDiagnostics.Folder.StartsWith(root, StringComparison.Ordinal) || !Path.GetTempPath().StartsWith(root, StringComparison.Ordinal))
            throw new InvalidOperationException("The player's folders could not be moved under " + root + "; the tests run on Linux only.");
    }
}
