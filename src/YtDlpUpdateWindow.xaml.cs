/*
 * Shows the installed and the latest yt-dlp version through YtDlpUpdateService and installs an
 * update with progress. A release passed in is shown at once; otherwise the check runs on load.
 * Each check or update is bracketed by Begin and End. Begin stores a new cancellation source in
 * _cancellation, disables both action buttons and relabels "Later" as "Cancel". End clears that
 * field and restores the label. While an operation runs, Later cancels it, and otherwise it closes
 * the window. Closing the window also cancels any running operation.
 */
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Shows the installed and the latest yt-dlp version and installs a verified update.
/// Updated is true once a new version has been installed.
/// </summary>
public partial class YtDlpUpdateWindow : Window
{
    private readonly YtDlpUpdateService _service = new();
    private readonly string? _log;
    private readonly string? _message;
    private YtDlpReleaseInfo? _release;
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// The log and the message are optional. The message text and the log button are only shown
    /// when they hold non-whitespace text.
    /// </summary>
    public YtDlpUpdateWindow(YtDlpReleaseInfo? release = null, string? log = null, string? message = null)
    {
        _release = release;
        _log = log;
        _message = message;
        InitializeComponent();
        LocalizationService.MarkLiveText(MessageText);
        LocalizationService.MarkLiveText(InstalledVersionText);
        LocalizationService.MarkLiveText(LatestVersionText);
        LocalizationService.MarkLiveText(StatusText);
        MessageText.Text = message ?? string.Empty;
        MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        LogButton.Visibility = string.IsNullOrWhiteSpace(log) ? Visibility.Collapsed : Visibility.Visible;
        LocalizationService.Current.Apply(this);
    }

    public bool Updated { get; private set; }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A release handed in by the caller skips the network check.
        if (_release is null) await CheckAsync();
        else ShowRelease(_release);
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    private async Task CheckAsync()
    {
        // The using disposes the source when the method ends, after End in the finally has already
        // set _cancellation to null.
        using var cancellation = Begin(T("Checking for updates…"));
        try
        {
            // The resolver's version is shown first, with "—" when it is unknown. ShowRelease then
            // overwrites it with the release's installed version.
            InstalledVersionText.Text = _service.GetResolver().Version ?? "—";
            ShowRelease(await _service.CheckForUpdateAsync(cancellation.Token));
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = T("Update cancelled.");
        }
        catch
        {
            StatusText.Text = T("Update check failed. You can try again.");
        }
        finally
        {
            End();
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Without release information there is nothing to install.
        if (_release is null) return;
        using var cancellation = Begin(T("Downloading and verifying the update…"));
        try
        {
            // Progress<T> posts reports to the context it was created on, here the UI thread. The
            // first report switches the bar from indeterminate to a value clamped to 0..1.
            var progress = new Progress<double>(fraction =>
            {
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = Math.Clamp(fraction, 0, 1);
            });
            var resolver = await _service.UpdateAsync(_release, progress, cancellation.Token);
            // Updated is set only after UpdateAsync has returned, so a cancelled or failed update
            // leaves it false.
            Updated = true;
            // Falls back to the release's latest version when the new resolver reports none.
            InstalledVersionText.Text = resolver.Version ?? _release.LatestVersion;
            StatusText.Text = T("The update is ready. New downloads will use this version.");
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = T("Update cancelled.");
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            End();
            // Runs after End. Once an update is installed, the update button stays disabled. After
            // a failure or a cancel it is enabled again for a retry.
            UpdateButton.IsEnabled = !Updated;
        }
    }

    private void ShowRelease(YtDlpReleaseInfo release)
    {
        _release = release;
        InstalledVersionText.Text = release.InstalledVersion;
        LatestVersionText.Text = release.LatestVersion;
        StatusText.Text = T(release.IsUpdateAvailable ? "A new yt-dlp version is available." : "yt-dlp is up to date.");
        // The update button is enabled only when the release reports a newer version.
        UpdateButton.IsEnabled = release.IsUpdateAvailable;
        CheckButton.IsEnabled = true;
    }

    private CancellationTokenSource Begin(string status)
    {
        _cancellation = new CancellationTokenSource();
        StatusText.Text = status;
        ProgressBar.IsIndeterminate = true;
        ProgressBar.Visibility = Visibility.Visible;
        CheckButton.IsEnabled = false;
        UpdateButton.IsEnabled = false;
        // While an operation runs, the Later button acts as Cancel; Later_Click checks
        // _cancellation to tell which.
        LocalizationService.Current.SetLocalizedContent(LaterButton, "Cancel");
        return _cancellation;
    }

    private void End()
    {
        _cancellation = null;
        ProgressBar.Visibility = Visibility.Collapsed;
        CheckButton.IsEnabled = true;
        LocalizationService.Current.SetLocalizedContent(LaterButton, "Later");
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation is not null) _cancellation.Cancel();
        else Close();
    }

    private void Log_Click(object sender, RoutedEventArgs e)
    {
        if (_log is not null)
            new JobLogWindow(T("Online video"), _log, _message) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Cancels a running check or download so it does not keep going after the window has closed.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) => _cancellation?.Cancel();

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
