using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using WindowsNotificationFixer.Services;
using Xunit;

namespace WindowsNotificationFixer.Tests;

public class HeartbeatTests : Sandbox
{
    [Fact]
    public void A_quiet_run_sends_one_heartbeat_with_the_product_and_version()
    {
        using var server = new TestServer("ok");
        ChangeSettings(s => s.HeartbeatUrl = server.Url + "heartbeat");

        Assert.Equal(0, Program.Main([Program.ArgRunOnceQuiet]));

        Assert.Equal(["/heartbeat?product=WNF&version=1.0.0"], server.Requests);
    }

    [Fact]
    public async Task A_failed_heartbeat_throws_and_in_the_background_only_reaches_the_log()
    {
        ChangeSettings(s => s.HeartbeatUrl = TestServer.Nowhere);

        await Assert.ThrowsAsync<HttpRequestException>(TelemetryService.SendHeartbeatAsync);

        TelemetryService.FireAndForget();
        for (var i = 0; i < 200 && !File.Exists(DataFile("error.log")); i++) await Task.Delay(50);
        Assert.Contains("Heartbeat failed", File.ReadAllText(DataFile("error.log")));
    }
}
