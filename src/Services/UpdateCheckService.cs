using System;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace WindowsNotificationFixer.Services;

public static class UpdateCheckService
{
    public sealed record UpdateInfo(string Current, string Latest);

    /// <summary>The version the main window's label shows: InformationalVersion before '+'.</summary>
    public static string CurrentVersion()
        => (Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0")
            .Split('+')[0];

    /// <summary>
    /// The versions when the update address answers with a newer one; null when it does not, and on
    /// any failure.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var latest = (await http.GetStringAsync(SettingsService.Load().UpdateCheckUrl).ConfigureAwait(false)).Trim();
            var current = CurrentVersion();
            return Version.Parse(latest) > Version.Parse(current) ? new UpdateInfo(current, latest) : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool AlreadyPromptedToday() => SettingsService.Load().UpdatePromptedOn == Today;

    public static void MarkPromptedToday()
    {
        var settings = SettingsService.Load();
        settings.UpdatePromptedOn = Today;
        SettingsService.Save(settings);
    }

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
