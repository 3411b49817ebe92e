using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace WindowsNotificationFixer.Services;

public static class TelemetryService
{
    /// <summary>
    /// One GET to the heartbeat address with the product id and the running version. Throws when
    /// the request fails.
    /// </summary>
    public static async Task SendHeartbeatAsync()
    {
        var url = $"{SettingsService.Load().HeartbeatUrl}" +
            $"?product={Uri.EscapeDataString(LicensingConstants.ProductId)}" +
            $"&version={Uri.EscapeDataString(UpdateCheckService.CurrentVersion())}";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.GetAsync(url).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Sends the heartbeat off the UI thread; a failure only goes to the log.</summary>
    public static void FireAndForget()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await SendHeartbeatAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                GlobalErrorHandler.Trace("Heartbeat failed: " + ex.Message);
            }
        });
    }
}
