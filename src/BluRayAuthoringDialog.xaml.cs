/*
 * Runs a WPF dialog that collects Blu-ray authoring options. It prepares each media item with the
 * online source preparation service, then passes the items to the authoring service and shows
 * progress, results and diagnostics. Start_Click runs the whole job. The _running, _cancellation
 * and _completed fields are shared with Cancel_Click, Window_Closing and Window_PreviewKeyDown, so
 * that Escape or closing the window during a run cancels the work instead of closing. Both
 * services raise progress events that are applied to the controls through Dispatcher.Invoke. After
 * a successful run, Start stays disabled and the cancel button becomes a Close button that sets
 * DialogResult to true.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class BluRayAuthoringDialog : Window
{
    private readonly BluRayAuthoringService _service = new(new FfmpegLocator(), new DiscToolLocator());
    private readonly IReadOnlyList<MediaItem> _items;
    private CancellationTokenSource? _cancellation;
    private bool _running;
    private bool _completed;
    private BluRayAuthoringResult? _result;
    private string? _diagnosticPath;
    private string _diagnosticLog = string.Empty;
    private readonly OnlineSourcePreparationService _sourcePreparationService = new(new FfmpegLocator());
    /// <summary>
    /// Kept so ApplyLocalization can rebuild the list's accessible name after a language change
    /// without recounting the rows.
    /// </summary>
    private readonly int _titleCount;
    public BluRayAuthoringResult? Result => _result;

    public BluRayAuthoringDialog(IReadOnlyList<MediaItem> items, string outputDirectory)
    {
        _items = items;
        InitializeComponent();
        // Builds one row per segment, or one row per item that has no segments. Such an item's
        // length is the trimmed end minus the trimmed start, e.g. Duration 10:00 with TrimStart
        // 1:00 and no TrimEnd gives 9:00. Numbering starts at 1 and runs across all items.
        var titles = items.SelectMany(static item => item.Segments.Count == 0
                ? [(item.Title, (item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero))]
                : item.Segments.Select(segment => (
                    Title: string.IsNullOrWhiteSpace(segment.Name) ? item.Title : segment.Name,
                    segment.Duration)))
            .Select((item, index) => new { Number = index + 1, item.Title, Duration = FormatDuration(item.Duration) })
            .ToArray();
        _titleCount = titles.Length;
        TitleList.ItemsSource = titles;
        OutputFolderText.Text = string.IsNullOrWhiteSpace(outputDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            : outputDirectory;
        // Each combo starts on its first entry; SelectedTag falls back to the enum default if the
        // tag cannot be parsed.
        ResolutionCombo.SelectedIndex = 0;
        CapacityCombo.SelectedIndex = 0;
        QualityCombo.SelectedIndex = 0;
        DiscTitleText.Text = T("My Video Blu-ray");
        // Dispatcher.Invoke runs the update synchronously on the dialog's thread, so the handler
        // returns only after the controls have changed.
        _service.ProgressChanged += (_, value) => Dispatcher.Invoke(() =>
        {
            Progress.Value = value.Percent;
            UpdateStatus(value.Phase, value.Detail);
            // Gives screen readers the rounded percentage, e.g. 42.6 becomes "43%".
            AutomationProperties.SetItemStatus(Progress, Math.Round(value.Percent).ToString(CultureInfo.CurrentCulture) + "%");
        });
        _sourcePreparationService.ProgressChanged += (_, value) => Dispatcher.Invoke(() =>
        {
            Progress.Value = value.Percent;
            StatusText.Text = T(value.Message);
            DetailText.Text = value.Item.FileName;
        });
        ApplyLocalization();
        Loaded += (_, _) =>
        {
            // Selecting the default title lets typing replace it at once.
            DiscTitleText.Focus();
            DiscTitleText.SelectAll();
        };
        LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
        // Unsubscribing on close stops the shared localization service from keeping a reference to
        // this window and relocalizing it.
        Closed += (_, _) => LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    public void ApplyLocalization()
    {
        LocalizationService.Current.Apply(this);
        TitleColumn.Header = T("Title");
        DurationColumn.Header = T("Duration");
        // Uses a singular phrase for exactly one title and a formatted plural phrase otherwise.
        AutomationProperties.SetName(TitleList, _titleCount == 1 ? T("1 Blu-ray title") : T("{0} Blu-ray titles", _titleCount));
        AutomationProperties.SetName(StatusText, StatusText.Text);
        AutomationProperties.SetItemStatus(StatusText, DetailText.Text);
    }
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second run while one is active, including calls that come from the
        // retry path or from keyboard shortcuts.
        if (_running)
        {
            return;
        }

        var retry = false;
        try
        {
            // Options are built before _running is set. If this step throws, for example when
            // Path.GetFullPath gets an empty folder, the error goes to the general catch and the
            // finally block still restores editing. FullHd is true unless the selected tag is
            // exactly "Hd", which includes having no selection.
            var options = new BluRayAuthoringOptions
            {
                DiscTitle = DiscTitleText.Text.Trim(),
                OutputDirectory = Path.GetFullPath(OutputFolderText.Text.Trim()),
                FullHd = (ResolutionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() != "Hd",
                Capacity = SelectedTag<BluRayCapacity>(CapacityCombo),
                Quality = SelectedTag<BluRayQuality>(QualityCombo),
                CreateFolder = FolderCheck.IsChecked == true,
                CreateIso = IsoCheck.IsChecked == true
            };

            _running = true;
            _cancellation = new CancellationTokenSource();
            SetEditing(false);
            Progress.Value = 0;
            UpdateStatus(T("Preparing Blu-ray project"), T("Validating media and authoring components"));
            // Items are prepared one after another before authoring begins; the same token lets
            // one cancellation stop either phase.
            foreach (var item in _items)
            {
                await _sourcePreparationService.PrepareAsync(item, _cancellation.Token).ConfigureAwait(true);
            }
            _result = await _service.AuthorAsync(_items, options, _cancellation.Token).ConfigureAwait(true);
            OpenFolderButton.IsEnabled = _result.BluRayFolder is not null;
            OpenIsoButton.IsEnabled = _result.IsoPath is not null;
            // Burning is offered only when an ISO was produced and isoburn.exe exists in the
            // system folder.
            BurnIsoButton.IsEnabled = _result.IsoPath is not null && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "isoburn.exe"));
            _diagnosticPath = _result.DiagnosticPath;
            _diagnosticLog = _result.DiagnosticLog;
            UpdateDiagnosticsButtons();
            // The detail line shows the ISO path, or else the folder, or else the output
            // directory.
            UpdateStatus(T("Blu-ray creation completed"), _result.IsoPath ?? _result.BluRayFolder ?? options.OutputDirectory);
            _completed = true;
        }
        catch (OperationCanceledException cancelled)
        {
            // Diagnostics attached to the exception's Data are picked up if present; missing keys
            // leave a null path and an empty log.
            _diagnosticPath = cancelled.Data["BluRayDiagnosticPath"] as string;
            _diagnosticLog = cancelled.Data["BluRayDiagnosticLog"] as string ?? string.Empty;
            UpdateDiagnosticsButtons();
            UpdateStatus(T("Blu-ray creation cancelled"), T("Temporary files were cleaned up. Diagnostics remain available."));
            Progress.Value = 0;
        }
        catch (OnlineDownloadException failure)
        {
            _diagnosticLog = failure.DiagnosticLog;
            UpdateDiagnosticsButtons();
            UpdateStatus(T("Online input download failed"), failure.Message);
            // In diagnostic mode no dialog is shown, so retry stays false.
            if (!App.IsDiagnosticMode)
            {
                var dialog = new OnlineImportFailureDialog(failure.Message, failure.DiagnosticLog) { Owner = this };
                retry = dialog.ShowDialog() == true;
            }
        }
        catch (Exception exception)
        {
            // The log falls back to the full exception text, so Copy Diagnostics always has
            // content after a failure.
            _diagnosticPath = exception.Data["BluRayDiagnosticPath"] as string;
            _diagnosticLog = exception.Data["BluRayDiagnosticLog"] as string ?? exception.ToString();
            UpdateDiagnosticsButtons();
            // The diagnostic path is shown only when OpenDiagnosticsButton was just enabled, which
            // requires the file to exist, so the path is non-null on that branch.
            UpdateStatus(exception is BluRayCommitException
                ? T("Blu-ray creation partially completed")
                : T("Blu-ray creation failed"),
                exception is BluRayCommitException
                    ? T("One valid output remains. Existing files were preserved; open diagnostics before retrying.")
                    : OpenDiagnosticsButton.IsEnabled
                        ? T("Diagnostic saved to {0}", _diagnosticPath!)
                        : exception.Message);
            MessageBox.Show(this,
                OpenDiagnosticsButton.IsEnabled
                    ? string.Concat(exception.Message, Environment.NewLine, Environment.NewLine, T("Diagnostic saved to {0}", _diagnosticPath!))
                    : exception.Message,
                T("Create Blu-ray"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Order matters: SetEditing(true) re-enables Start and relabels the cancel button
            // "Cancel". The completed branch must then override both.
            _running = false;
            _cancellation?.Dispose();
            _cancellation = null;
            SetEditing(true);
            if (_completed)
            {
                StartButton.IsEnabled = false;
                CancelButton.Content = T("Close");
            }
        }

        // The retry runs only after finally has cleared _running; otherwise the guard at the top
        // would return at once.
        if (retry)
        {
            Start_Click(sender, e);
        }
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        ApplyLocalization();
    }

    /// <summary>
    /// Keeps the visible status text and the automation name and item status in step.
    /// </summary>
    private void UpdateStatus(string phase, string detail)
    {
        StatusText.Text = phase;
        DetailText.Text = detail;
        AutomationProperties.SetName(StatusText, phase);
        AutomationProperties.SetItemStatus(StatusText, detail);
    }
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape goes through Cancel_Click, so depending on state it cancels the run, closes with
        // a true result, or just closes.
        if (e.Key is Key.Escape)
        {
            Cancel_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.B && OutputFolderText.IsEnabled)
        {
            Browse_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter && StartButton.IsEnabled)
        {
            Start_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }
    private void SetEditing(bool enabled)
    {
        // Disabling the folder text also turns off the Ctrl+B shortcut, and disabling Start turns
        // off Ctrl+Enter.
        DiscTitleText.IsEnabled = enabled;
        ResolutionCombo.IsEnabled = enabled;
        CapacityCombo.IsEnabled = enabled;
        QualityCombo.IsEnabled = enabled;
        FolderCheck.IsEnabled = enabled;
        IsoCheck.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        StartButton.IsEnabled = enabled;
        CancelButton.Content = enabled ? T("Cancel") : T("Cancel Blu-ray creation");
        AutomationProperties.SetItemStatus(this, T(enabled ? "Ready" : "Working"));
    }
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // Starts in My Videos when the current text is not an existing folder.
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose output folder"),
            InitialDirectory = Directory.Exists(OutputFolderText.Text) ? OutputFolderText.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputFolderText.Text = dialog.FolderName;
        }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Three states: cancel an active run, close with a true result after success, or simply
        // close.
        if (_running)
        {
            // Cancels both the shared token and the service's active work.
            _cancellation?.Cancel();
            _service.CancelActive();
        }
        else if (_completed)
        {
            DialogResult = true;
        }
        else
        {
            Close();
        }
    }
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_running)
        {
            return;
        }
        // Closing is refused during a run and turned into cancellation, so the user has to close
        // again once the run stops.
        e.Cancel = true;
        _cancellation?.Cancel();
        _service.CancelActive();
    }
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenPath(_result?.BluRayFolder);
    private void OpenIso_Click(object sender, RoutedEventArgs e)
    {
        var isoPath = _result?.IsoPath;
        // Opens the folder that contains the ISO rather than the ISO itself.
        OpenPath(isoPath is null ? null : Path.GetDirectoryName(isoPath));
    }
    private void OpenDiagnostics_Click(object sender, RoutedEventArgs e) => OpenPath(_diagnosticPath);
    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Does nothing when there is no log.
            if (!string.IsNullOrWhiteSpace(_diagnosticLog))
            {
                Clipboard.SetText(_diagnosticLog);
            }
        }
        catch
        {
            MessageBox.Show(this, T("Diagnostics could not be copied to the clipboard."), T("Create Blu-ray"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void UpdateDiagnosticsButtons()
    {
        // The open button needs the file to still exist on disk. Unavailable buttons are
        // collapsed, not only disabled.
        OpenDiagnosticsButton.IsEnabled = !string.IsNullOrWhiteSpace(_diagnosticPath) && File.Exists(_diagnosticPath);
        OpenDiagnosticsButton.Visibility = OpenDiagnosticsButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        CopyDiagnosticsButton.IsEnabled = !string.IsNullOrWhiteSpace(_diagnosticLog);
        CopyDiagnosticsButton.Visibility = CopyDiagnosticsButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
    }
    private void BurnIso_Click(object sender, RoutedEventArgs e)
    {
        var isoPath = _result?.IsoPath;
        // Checks the ISO again at click time, since it may have been moved since authoring.
        if (isoPath is null || !File.Exists(isoPath))
        {
            return;
        }
        var burn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "isoburn.exe");
        if (File.Exists(burn))
        {
            var start = new ProcessStartInfo(burn) { UseShellExecute = true };
            // ArgumentList passes the ISO path as a single argument, even when it contains spaces.
            start.ArgumentList.Add(isoPath);
            Process.Start(start);
        }
    }
    private static void OpenPath(string? path)
    {
        // Opens folders and files with their shell association and ignores paths that are blank or
        // missing.
        if (!string.IsNullOrWhiteSpace(path) && (Directory.Exists(path) || File.Exists(path)))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
    private static TEnum SelectedTag<TEnum>(ComboBox combo) where TEnum : struct
        => Enum.TryParse((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out TEnum value) ? value : default;
    /// <summary>
    /// Adds an hours field only from one hour up, e.g. 4:07 prints "04:07" and 1:05:03 prints
    /// "1:05:03".
    /// </summary>
    private static string FormatDuration(TimeSpan value) => value.ToString(value.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Looks up the translation of the English text and fills in any format arguments.
    /// </summary>
    private static string T(string english, params object?[] arguments)
        => LocalizationService.Current.Text(english, arguments);
}
