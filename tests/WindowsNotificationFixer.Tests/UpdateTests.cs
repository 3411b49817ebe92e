/*
 * These tests serve a version number from a TestServer and check the update check. They look at
 * the prompt over the main window, both once the giveaway time is past and before it, and at the
 * once-a-day rule and a prompt delayed by the activation dialog. They also check which versions
 * count as newer, that the prompt day survives another save, and that Download opens the website.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using WindowsNotificationFixer.Services;
using Xunit;

namespace WindowsNotificationFixer.Tests;

public class UpdateTests : Sandbox
{
    [AvaloniaFact]
    public async Task Once_the_giveaway_is_over_a_newer_version_is_offered_over_the_main_window_once_a_day()
    {
        // Every request to this server gets "99.0.0" back, which is newer than the running 1.0.0.
        using var server = new TestServer("99.0.0\n");
        // The URL is saved before StartApp so that startup checks against this server.
        ChangeSettings(s => s.UpdateCheckUrl = server.Url + "latest-version.txt");

        var window = StartApp();

        // The expected behaviour depends on the current time relative to
        // LicensingConstants.GiveawayExpiryUtc.
        if (DateTime.UtcNow < LicensingConstants.GiveawayExpiryUtc)
        {
            // During the giveaway the program does not ask.
            await Task.Delay(500);
            // Half a second with no requests shows that no check was made.
            Assert.Empty(server.Requests);
            return;
        }
        await WaitUntil(() => window.OwnedWindows.OfType<UpdateAvailableWindow>().Any());
        var prompt = window.OwnedWindows.OfType<UpdateAvailableWindow>().Single();
        Assert.Equal("Version 99.0.0 is available. You have version 1.0.0.", prompt.FindControl<TextBlock>("VersionsText")!.Text);
        prompt.Close();

        // The second start checks again, which makes two requests in all, but the day is already
        // marked, so no window is opened.
        var again = StartApp();
        await WaitUntil(() => server.Requests.Length == 2);
        await Task.Delay(300);
        Assert.Empty(again.OwnedWindows);

        // The offer stays pending: on a day not yet prompted, bringing the window back shows it.
        File.Delete(DataFile("settings.json"));
        // Deleting settings.json drops the recorded prompt day, so showing the window again opens
        // the prompt.
        App.ShowMainWindow();
        await WaitUntil(() => again.OwnedWindows.OfType<UpdateAvailableWindow>().Any());
        again.OwnedWindows.OfType<UpdateAvailableWindow>().Single().Close();
    }

    [AvaloniaFact]
    public async Task A_pending_offer_shows_once_the_activation_dialog_it_waited_for_is_cancelled()
    {
        // Before GiveawayExpiryUtc this test has nothing to check.
        if (DateTime.UtcNow < LicensingConstants.GiveawayExpiryUtc) return;
        using var server = new TestServer("99.0.0\n");
        ChangeSettings(s => s.UpdateCheckUrl = server.Url + "latest-version.txt");
        // With the blank MachineGuid, startup opens an ActivationWindow, which the update prompt
        // waits behind.
        BlankMachineId();

        var window = StartApp();
        // Waited out without await, so Cancel comes in the dispatcher context the window awaits the
        // dialog in, as in the running program.
        for (var i = 0; i < 200 && server.Requests.Length == 0; i++) Thread.Sleep(50);
        // This gives the dialog time to open after the check's request arrives. Single then
        // requires exactly one ActivationWindow.
        Thread.Sleep(300);
        var activation = window.OwnedWindows.OfType<ActivationWindow>().Single();
        Click(activation, Find<Button>(activation, b => b.Content is "Cancel"));

        // The prompt has to follow the cancelled dialog within 5 seconds.
        await WaitUntil(() => window.OwnedWindows.OfType<UpdateAvailableWindow>().Any(), 5);
        window.OwnedWindows.OfType<UpdateAvailableWindow>().Single().Close();
    }

    [Theory]
    [InlineData("1.2.0", "1.2.0")]
    [InlineData("1.0.0", null)]
    [InlineData(null, null)]
    public async Task Only_a_newer_version_is_offered_and_no_server_offers_none(string? served, string? offered)
    {
        // In the null row, the URL points at Nowhere, so the check gets no answer and returns
        // null.
        using var server = new TestServer(served ?? "");
        ChangeSettings(s => s.UpdateCheckUrl = served is null ? TestServer.Nowhere : server.Url);

        // In the rows, 1.2.0 is newer than the running 1.0.0 and is offered, while an equal 1.0.0
        // gives null.
        var info = await UpdateCheckService.CheckAsync();

        Assert.Equal(offered, info?.Latest);
        if (info is not null) Assert.Equal("1.0.0", info.Current);
    }

    [AvaloniaFact]
    public void The_prompt_day_survives_the_main_window_saving_its_older_copy()
    {
        // The view model is created before the prompt day is marked, so it holds an older copy of
        // the settings.
        var vm = new MainWindowViewModel();
        Assert.False(UpdateCheckService.AlreadyPromptedToday());

        UpdateCheckService.MarkPromptedToday();
        // Setting IntervalMinutes makes the view model save its settings. The next assertion shows
        // the prompt day was not lost in that save.
        vm.IntervalMinutes = 45;

        Assert.True(UpdateCheckService.AlreadyPromptedToday());
        vm.StopTimer();
    }

    [AvaloniaFact]
    public async Task Download_opens_the_website_and_closes()
    {
        // The arguments are the running version and then the newer one.
        var window = new UpdateAvailableWindow("1.0.0", "1.1.0");
        window.Show();

        Click(window, window.FindControl<Button>("DownloadButton")!);
        // The opened URL is written to opened-urls.txt under the data home. The test waits until
        // exactly one line is there.
        await WaitUntil(() => OpenedUrls().Length == 1);

        Assert.Equal(LicensingConstants.WebsiteUrl, OpenedUrls().Single());
        Assert.False(window.IsVisible);
    }
}
