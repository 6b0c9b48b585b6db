/*
 * Checks that player settings survive a save and load round trip, and that a settings file that
 * cannot be parsed yields the default values and leaves a settings-read entry as the newest log
 * line.
 */
using GarriNex.SecurePlayer.Platform;

namespace GarriNex.SecurePlayer.Tests;

public class PlayerSettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        new PlayerSettings { SafeGraphics = true, SafeGraphicsReason = "render-failure" }.Save();

        var loaded = PlayerSettings.Load();
        Assert.True(loaded.SafeGraphics);
        Assert.Equal("render-failure", loaded.SafeGraphicsReason);
    }

    [Fact]
    public void UnreadableSettingsGiveTheDefaultsAndALogLine()
    {
        Directory.CreateDirectory(StartupDiagnostics.Folder);
        // The JSON stops in the middle of a value, so it cannot be parsed.
        File.WriteAllText(Path.Combine(StartupDiagnostics.Folder, "settings.json"), "{ \"SafeGraphics\": tr");

        var loaded = PlayerSettings.Load();
        Assert.False(loaded.SafeGraphics);
        Assert.Null(loaded.SafeGraphicsReason);
        Assert.Contains("[settings-read]", StartupDiagnostics.Tail(1).Single());
    }
}
