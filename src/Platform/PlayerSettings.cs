/*
 * Loads and saves the player's preferences as indented JSON in the diagnostics folder. Any read or
 * write failure is recorded with StartupDiagnostics.Record and swallowed, so a missing or
 * unreadable file gives defaults: SafeGraphics false and no reason.
 */
using System.IO;
using System.Text.Json;

namespace GarriNex.SecurePlayer.Platform;

/// <summary>Préférences locales du lecteur, écrites à l'endroit des journaux.</summary>
internal sealed class PlayerSettings
{
    public bool SafeGraphics { get; set; }
    public string? SafeGraphicsReason { get; set; }

    private static string FilePath =>
        Path.Combine(StartupDiagnostics.Folder, "settings.json");

    internal static PlayerSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, hence the fallback to a
            // fresh instance.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<PlayerSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception exception) { StartupDiagnostics.Record("settings-read", exception); }
        return new PlayerSettings();
    }

    internal void Save()
    {
        try
        {
            // The folder may not exist yet on a first run.
            Directory.CreateDirectory(StartupDiagnostics.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception) { StartupDiagnostics.Record("settings-write", exception); }
    }
}
