using System;
using System.IO;
using System.Text.Json;

namespace WindowsNotificationFixer.Services;

public static class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The program's data folder, the one LicenseService keeps its files in.</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LicensingConstants.LocalAppDataFolder);

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch
        {
            return new Settings();
        }
    }

    public static void Save(Settings settings)
    {
        // The update prompt is marked on a copy of its own, so a copy loaded before that keeps the
        // later date instead of writing its older one back.
        var stored = Load().UpdatePromptedOn;
        if (string.CompareOrdinal(stored, settings.UpdatePromptedOn) > 0)
            settings.UpdatePromptedOn = stored;

        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
