using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

/// <summary>
/// Brings notification pop-ups back by restarting the Windows push-notification service through
/// the service control tool: stop it, wait until it is STOPPED, start it, wait until it is RUNNING.
/// </summary>
public sealed class NotificationFixer
{
    private const string ServiceName = "WpnService";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(30);

    public readonly record struct Result(bool Success, DateTime CompletedUtc);

    /// <summary>
    /// Success is true only when the service ends RUNNING. Each step goes to <paramref name="log"/>
    /// when one is given. Cancellation throws.
    /// </summary>
    public async Task<Result> RunAsync(Action<string>? log, CancellationToken token)
    {
        bool success;
        try
        {
            // A service that is already stopped is just started.
            if (await QueryStateAsync(token) != "STOPPED")
            {
                log?.Invoke($"Stopping {ServiceName}...");
                await ProcessRunner.RunAsync("sc.exe", token, "stop", ServiceName);
                if (!await WaitForStateAsync("STOPPED", log, token))
                    return new Result(false, DateTime.UtcNow);
            }

            log?.Invoke($"Starting {ServiceName}...");
            await ProcessRunner.RunAsync("sc.exe", token, "start", ServiceName);
            success = await WaitForStateAsync("RUNNING", log, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke("Service control failed: " + ex.Message);
            success = false;
        }
        return new Result(success, DateTime.UtcNow);
    }

    private static async Task<bool> WaitForStateAsync(string wanted, Action<string>? log, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var state = await QueryStateAsync(token);
            if (state == wanted)
            {
                log?.Invoke($"{ServiceName} is {state}.");
                return true;
            }
            if (clock.Elapsed >= PollTimeout)
            {
                log?.Invoke($"{ServiceName} did not reach {wanted} (last state: {state}).");
                return false;
            }
            await Task.Delay(PollInterval, token);
        }
    }

    /// <summary>The state word of "STATE : 4  RUNNING", or "" when there is none.</summary>
    private static async Task<string> QueryStateAsync(CancellationToken token)
    {
        var output = await ProcessRunner.RunAsync("sc.exe", token, "query", ServiceName);
        var match = Regex.Match(output.StdOut, @"STATE\s*:\s*\d+\s+(\w+)");
        return match.Success ? match.Groups[1].Value : "";
    }
}
