namespace WindowsNotificationFixer.Services;

/// <summary>
/// The user's options and the last run's outcome, kept as JSON by <see cref="SettingsService"/>.
/// </summary>
public sealed class Settings
{
    public int IntervalMinutes { get; set; } = 30;
    public bool AutostartEnabled { get; set; }
    public bool StartMinimized { get; set; }
    public bool RunOnStartup { get; set; }
    public bool TimerEnabled { get; set; }
    public string LastRunUtc { get; set; } = "";

    /// <summary>Never null, so readers can test its leading symbol directly.</summary>
    public string LastResult { get; set => field = value ?? ""; } = "";

    /// <summary>Answers with the latest released version, such as 1.2.0.</summary>
    public string UpdateCheckUrl { get; set; } = LicensingConstants.WebsiteUrl + "/latest-version.txt";

    public string HeartbeatUrl { get; set; } = LicensingConstants.WebsiteUrl + "/heartbeat";

    /// <summary>The local date (yyyy-MM-dd) the update prompt last showed.</summary>
    public string UpdatePromptedOn { get; set; } = "";
}
