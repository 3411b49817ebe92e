/*
 * These tests drive the main window under the headless Avalonia platform, and call
 * NotificationFixer directly, inside a Sandbox, so each test gets its own data home with the stubs
 * first on PATH. They check four things. Run now logs its steps, shows and saves its result, and
 * leaves the WpnService state file at RUNNING. The logged steps depend on whether that state file
 * already says STOPPED. Without the stubs a run fails and the command stays usable. Starting the
 * timer updates the button, status and countdown texts.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using WindowsNotificationFixer.Services;
using Xunit;

namespace WindowsNotificationFixer.Tests;

public class RunNowTests : Sandbox
{
    [AvaloniaFact]
    public async Task Run_now_restarts_the_service_and_shows_the_result()
    {
        var window = StartApp();
        // The test reads the view model rather than the controls. The cast throws if DataContext
        // holds another type.
        var vm = (MainWindowViewModel)window.DataContext!;

        // Clicking the real button by its content text exercises the button's command binding, not
        // just the method. Find throws if no button has that text.
        Click(window, Find<Button>(window, b => b.Content as string == "Run now"));
        // The run completes asynchronously. WaitUntil keeps pumping the dispatcher until "Done."
        // is logged, or it throws after 20 seconds.
        await WaitUntil(() => vm.LogText.Contains("Done."));

        Assert.Contains("Fixing...", vm.LogText);
        Assert.Equal("✓ Done.", vm.LastResult);
        Assert.NotEqual("(never)", vm.LastRunDisplay);
        // The state file under DataHome shows where the run left the service. Trim lets a trailing
        // newline pass.
        Assert.Equal("RUNNING", File.ReadAllText(StandIn("services", "WpnService")).Trim());
        // A fresh Load from disk proves the result was saved, not only held in the view model.
        Assert.Equal("✓ Done.", SettingsService.Load().LastResult);
    }

    [Theory]
    [InlineData(null, new[] { "Stopping WpnService...", "WpnService is STOPPED.", "Starting WpnService...", "WpnService is RUNNING." })]
    [InlineData("STOPPED", new[] { "Starting WpnService...", "WpnService is RUNNING." })]
    public async Task The_fix_stops_the_service_unless_it_is_stopped_then_starts_it(string? state, string[] steps)
    {
        // The null row writes no state file, and its expected steps include stopping first. The
        // STOPPED row writes the file beforehand, and only the two start steps are expected.
        if (state is not null)
        {
            Directory.CreateDirectory(StandIn("services"));
            File.WriteAllText(StandIn("services", "WpnService"), state);
        }
        var logged = new List<string>();

        // Passing logged.Add as the log callback collects every line in order, so Assert.Equal
        // checks both content and sequence.
        var result = await new NotificationFixer().RunAsync(logged.Add, CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal(steps, logged);
    }

    [AvaloniaFact]
    public async Task Without_the_service_tool_run_now_fails_and_can_run_again()
    {
        var window = StartApp();
        var vm = (MainWindowViewModel)window.DataContext!;
        // The stubs come off PATH only after StartApp, so the app starts normally and only the run
        // lacks the tool. Dispose puts them back.
        UseStubs(false);

        await vm.RunNowAsync();
        await WaitUntil(() => vm.LogText.Contains("Failed."));

        Assert.Equal("✗ Failed", vm.LastResult);
        // CanExecute being true after the failure shows the command is not left disabled.
        Assert.True(vm.RunNowCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public void Start_timer_counts_down_to_the_next_run()
    {
        var window = StartApp();
        var vm = (MainWindowViewModel)window.DataContext!;
        vm.IntervalMinutes = 1;

        Click(window, Find<Button>(window, b => b.Content as string == "Start timer"));

        Assert.Equal("Stop timer", vm.StartStopButtonText);
        // With IntervalMinutes at 1, the status reads "every 1 min", and the remaining time shows
        // as 0m while less than a full minute is left.
        Assert.Equal("Timer active — every 1 min (next in 0m).", vm.StatusText);
        // Only the start of the countdown text is fixed, so the exact seconds left do not matter.
        Assert.StartsWith("Next run: in 5", vm.NextRunDisplay);
        // Stopping the timer keeps it from ticking after the test ends.
        vm.StopTimer();
    }
}
