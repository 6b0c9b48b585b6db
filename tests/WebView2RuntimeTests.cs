/*
 * Checks the WebView profile folders: DeleteStaleProfiles clears profiles under both the profiles
 * root and a GarriNexSecurePlayer folder in the temp path, and NewProfileFolder gives a distinct
 * child of ProfilesRoot on each call.
 */
using GarriNex.SecurePlayer.Platform;

namespace GarriNex.SecurePlayer.Tests;

public class WebView2RuntimeTests
{
    [Fact]
    public void StaleProfilesAreDeletedUnderBothRoots()
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), "GarriNexSecurePlayer");
        // One profile goes under each root, each holding a cookie file, so the deletion has to
        // remove folders that are not empty.
        foreach (var profile in new[] { WebView2Runtime.NewProfileFolder(), Path.Combine(tempRoot, "left-behind") })
        {
            Directory.CreateDirectory(Path.Combine(profile, "Default"));
            File.WriteAllText(Path.Combine(profile, "Default", "Cookies"), "session");
        }

        WebView2Runtime.DeleteStaleProfiles();

        Assert.Empty(Directory.EnumerateFileSystemEntries(WebView2Runtime.ProfilesRoot));
        Assert.Empty(Directory.EnumerateFileSystemEntries(tempRoot));
    }

    [Fact]
    public void EachCallGivesANewFolderUnderTheProfilesRoot()
    {
        var first = WebView2Runtime.NewProfileFolder();
        var second = WebView2Runtime.NewProfileFolder();

        Assert.NotEqual(first, second);
        Assert.Equal(WebView2Runtime.ProfilesRoot, Path.GetDirectoryName(first));
        Assert.Equal(WebView2Runtime.ProfilesRoot, Path.GetDirectoryName(second));
    }
}
