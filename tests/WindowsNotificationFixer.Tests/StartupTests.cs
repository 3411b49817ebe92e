/*
 * Startup tests check three things. A first start shows a ready, unlocked window whose options
 * survive a second StartApp on the same data home. Unreadable settings files load as defaults.
 * GlobalErrorHandler writes to error.log and throws nothing when the log cannot be written.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using WindowsNotificationFixer.Services;
using Xunit;

namespace WindowsNotificationFixer.Tests;

public class StartupTests : Sandbox
{
    [AvaloniaFact]
    public void The_main_window_opens_ready_and_unlocked_and_keeps_its_options_after_a_restart()
    {
        var window = StartApp();
        var vm = (MainWindowViewModel)window.DataContext!;

        Assert.True(window.IsVisible);
        Assert.Contains("Ready.", vm.LogText);
        // The label is looked up by its name in the window.
        Assert.Equal("v1.0.0", window.FindControl<TextBlock>("VersionLabel")!.Text);
        Assert.False(vm.IsLicenseBlocking);
        // Inside the giveaway there is no chip; after it a fresh PC starts its trial.
        if (DateTime.UtcNow < LicensingConstants.GiveawayExpiryUtc)
            Assert.False(vm.IsLicenseChipVisible);
        else
            Assert.Equal("10 days left in trial", vm.LicenseChipText);

        // No explicit save is called. The restart below passes only if setting these properties
        // persists them.
        vm.IntervalMinutes = 45;
        vm.RunOnStartup = true;
        // The first view model's timer is stopped so it does not keep running beside the restarted
        // one.
        vm.StopTimer();

        var restarted = (MainWindowViewModel)StartApp().DataContext!;
        Assert.Equal(45, restarted.IntervalMinutes);
        Assert.True(restarted.RunOnStartup);
        restarted.StopTimer();
    }

    [Theory]
    [InlineData("{ this is not json")]
    [InlineData("null")]
    [InlineData("{\"LastResult\": null}")]
    public void An_unreadable_settings_file_gives_the_defaults(string stored)
    {
        // The program's data folder does not exist yet in a fresh sandbox, so it is made before
        // the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(DataFile("settings.json"))!);
        File.WriteAllText(DataFile("settings.json"), stored);

        // Each row gives the defaults: broken JSON, the literal null, and a null LastResult, which
        // comes back as an empty string rather than null.
        var settings = SettingsService.Load();

        Assert.Equal(30, settings.IntervalMinutes);
        Assert.False(settings.AutostartEnabled);
        Assert.Equal("", settings.LastResult);
    }

    [Fact]
    public void Errors_go_to_the_log_file_and_a_log_that_cannot_be_written_throws_nothing()
    {
        // The message is followed by the exception text, so "boom" appears as "Timer tick failed:
        // System.InvalidOperationException: boom".
        GlobalErrorHandler.Report("Timer tick failed", new InvalidOperationException("boom"));
        GlobalErrorHandler.Trace("Heartbeat failed: offline");

        var log = File.ReadAllText(DataFile("error.log"));
        Assert.Contains("Timer tick failed: System.InvalidOperationException: boom", log);
        Assert.Contains("Heartbeat failed: offline", log);

        // The data home is a file, so the log folder cannot be made.
        var blocked = Path.Combine(DataHome, "a-file");
        File.WriteAllText(blocked, "");
        // XDG_DATA_HOME now names a file, so no folder can be made under it. The test passes by
        // simply getting past the next call, and Dispose later removes the file with DataHome.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", blocked);
        GlobalErrorHandler.Report("still quiet", new Exception());
    }
}
