using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WindowsNotificationFixer.Tests.TestApp))]
// The data home and PATH are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsNotificationFixer.Tests;

/// <summary>
/// The program's App under the headless platform, with the desktop lifetime Program gives it.
/// </summary>
public sealed class TestApp : App
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // App's own start runs once during setup; it must not touch a real data home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("wnf-test-").FullName);
        return AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        base.RegisterServices();
    }
}
