/*
 * An Avalonia dialog either tells the user the trial has ended or offers optional activation. It
 * opens a purchase page keyed to this machine's hash and activates a pasted code through
 * LicenseService. The mode sets the heading text once, at construction. A successful activation
 * sets DialogResult true and closes the window five seconds later; Cancel sets it false and closes
 * at once.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

/// <summary>
/// Trial-expired / activation dialog.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class ActivationWindow : Window
{
    /// <summary>
    /// True only after a successful activation, and stays false if the window is closed any other
    /// way.
    /// </summary>
    public bool DialogResult { get; private set; }
  private readonly string _machineHash;
    private readonly Mode _mode;

    public enum Mode { TrialExpired, Optional }

    public ActivationWindow() : this(Mode.TrialExpired) { }

    public ActivationWindow(Mode mode)
    {
        _mode = mode;
        InitializeComponent();
        _machineHash = LicenseService.CurrentMachineHash();
  // ApplyCopy looks up controls, so it must run after InitializeComponent has loaded the markup.
  ApplyCopy();
    }

    void InitializeComponent() => AvaloniaXamlLoader.Load(this);

  private void ApplyCopy()
    {
        var title = this.FindControl<TextBlock>("TitleText");
    var subtitle = this.FindControl<TextBlock>("SubtitleText");
    // If either text block is missing, both keep their markup text.
    if (title is null || subtitle is null) return;

      if (_mode == Mode.TrialExpired)
        {
       title.Text = "Your Windows Notification Fixer trial has ended";
     subtitle.Text = "To keep using Windows Notification Fixer, buy a one-time license. Your code is sent to your email — paste it below to unlock.";
        }
        else
    {
         title.Text = "Activate Windows Notification Fixer";
 subtitle.Text = "Buy a license below, or paste an activation code if you already have one.";
  }
    }

    private void OnBuyClicked(object? sender, RoutedEventArgs e)
    {
    // Without a machine hash no buy link is built, so the click does nothing.
    if (string.IsNullOrEmpty(_machineHash)) return;
        try
        {
Process.Start(new ProcessStartInfo(LicenseService.GetBuyUrl(_machineHash)) { UseShellExecute = true });
   }
        catch (Exception ex)
        {
    ShowResult($"Could not open browser: {ex.Message}", isError: true);
 }
    }

  private void OnActivateClicked(object? sender, RoutedEventArgs e)
    {
        var code = this.FindControl<TextBox>("CodeBox")?.Text ?? "";
        // On success msg names the licensee for the thank-you line; on failure it is the error
        // shown.
        var (ok, msg) = LicenseService.TryActivate(code);

        if (!ok)
        {
 ShowResult(msg, isError: true);
     return;
      }

        ShowResult($"Thank you! License activated for {msg}. Unlocking Windows Notification Fixer…", isError: false);
        DialogResult = true;
        // The delay leaves the success message readable before the dialog closes.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => Close(), TimeSpan.FromSeconds(5));
  }

 private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
   Close();
    }

    private void ShowResult(string message, bool isError)
    {
   var tb = this.FindControl<TextBlock>("ResultText");
        if (tb is null) return;
tb.Text = message;
        tb.IsVisible = true;
tb.Foreground = new SolidColorBrush(isError ? Color.FromRgb(0xF8, 0x73, 0x71) : Color.FromRgb(0x3F, 0xB9, 0x50));
    }
}
