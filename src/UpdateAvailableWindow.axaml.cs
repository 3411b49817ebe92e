using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

/// <summary>
/// Tells the user a newer version is out.
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow() : this("", "") { }

    public UpdateAvailableWindow(string current, string latest)
    {
        InitializeComponent();
        var versions = this.FindControl<TextBlock>("VersionsText");
        if (versions is not null)
            versions.Text = $"Version {latest} is available. You have version {current}.";
    }

    void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnDownloadClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed to open a URL in the default browser.
            Process.Start(new ProcessStartInfo(LicensingConstants.WebsiteUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            GlobalErrorHandler.Report("Cannot open the website", ex);
        }
        Close();
    }

    private void OnLaterClicked(object? sender, RoutedEventArgs e) => Close();
}
