/*
 * A WPF window that collects DVD-Video authoring settings for a list of media items, shows the
 * titles that will go on the disc, and runs the job. Start_Click builds a DiscAuthoringOptions
 * from the controls, prepares each item through OnlineSourcePreparationService one after another,
 * then hands the whole list to DiscAuthoringService.AuthorAsync. Both services report progress
 * through events that are marshalled with Dispatcher.Invoke into the same progress bar and status
 * texts. The _running and _completed flags are shared by the click handlers and Window_Closing,
 * and decide whether Cancel stops the job, closes with a true DialogResult, or just closes the
 * window.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class DiscAuthoringDialog : Window
{
    /// <summary>
    /// The items as passed in; preparation and authoring both walk this same list in its order.
    /// </summary>
    private readonly IReadOnlyList<MediaItem> _items;
    private readonly DiscAuthoringService _service = new(new FfmpegLocator(), new DiscToolLocator());
    private readonly OnlineSourcePreparationService _sourcePreparationService = new(new FfmpegLocator());
    /// <summary>
    /// Created for each run in Start_Click and disposed and cleared in its finally block, so it is
    /// non-null only while a run is in progress.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set only after AuthorAsync returns; the Open and Burn handlers read their paths from it.
    /// </summary>
    private DiscAuthoringResult? _result;
    private bool _running;
    /// <summary>
    /// Once true it is never reset, so a finished dialog cannot author again and Cancel then closes
    /// it with DialogResult true.
    /// </summary>
    private bool _completed;

    public DiscAuthoringResult? Result => _result;

    public DiscAuthoringDialog(IReadOnlyList<MediaItem> items, string outputDirectory)
    {
        _items = items;
        InitializeComponent();
        // Makes one row per segment when an item has segments, using the item title when a segment
        // name is blank; otherwise it makes one row for the trimmed span. Example: Duration 10:00
        // with TrimStart 1:00 and no TrimEnd gives 9:00. Row numbers run from 1 across all items.
        TitleList.ItemsSource = items
            .SelectMany(item => item.Segments.Count > 0
                ? item.Segments.Select(segment => (
                    Title: string.IsNullOrWhiteSpace(segment.Name) ? item.Title : segment.Name,
                    Duration: segment.Duration))
                : new[] { (Title: item.Title, Duration: (item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero)) })
            .Select((item, index) => new
            {
                Number = index + 1,
                Title = item.Title,
                Duration = FormatDuration(item.Duration)
            })
            .ToArray();
        DiscTitleText.Text = T("My Video DVD");
        OutputFolderText.Text = string.IsNullOrWhiteSpace(outputDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            : outputDirectory;
        // Index 1 is chosen for PAL regions and index 0 otherwise, which relies on the combo
        // listing its standards in that order.
        StandardCombo.SelectedIndex = UsesPalByDefault() ? 1 : 0;
        AspectCombo.SelectedIndex = 0;
        CapacityCombo.SelectedIndex = 0;
        QualityCombo.SelectedIndex = 0;
        ThemeCombo.SelectedIndex = 0;
        // Dispatcher.Invoke blocks the reporting thread until the UI has applied each update.
        _service.ProgressChanged += (_, value) => Dispatcher.Invoke(() =>
        {
            Progress.Value = value.Percent;
            StatusText.Text = value.Phase;
            DetailText.Text = value.Detail;
        });
        _sourcePreparationService.ProgressChanged += (_, value) => Dispatcher.Invoke(() =>
        {
            Progress.Value = value.Percent;
            StatusText.Text = T(value.Message);
            DetailText.Text = value.Item.FileName;
        });
        ApplyLocalization();
    }

    public void ApplyLocalization()
    {
        LocalizationService.Current.Apply(this);
        // Resets the disc title after Apply, so calling this again overwrites whatever the user
        // typed.
        DiscTitleText.Text = T("My Video DVD");
        TitleColumn.Header = T("Title");
        DurationColumn.Header = T("Duration");
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while a run is still being awaited.
        if (_running)
        {
            return;
        }

        var retry = false;
        try
        {
            // GetFullPath throws on empty or invalid text; that goes to the general catch before
            // _running is set, and finally still re-enables editing.
            var outputDirectory = Path.GetFullPath(OutputFolderText.Text.Trim());
            var options = new DiscAuthoringOptions
            {
                DiscTitle = DiscTitleText.Text.Trim(),
                OutputDirectory = outputDirectory,
                Standard = SelectedTag<DiscStandard>(StandardCombo),
                Widescreen = (AspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() != "Classic",
                Capacity = SelectedTag<DiscCapacity>(CapacityCombo),
                Quality = SelectedTag<DiscQuality>(QualityCombo),
                MenuTheme = SelectedTag<DiscMenuTheme>(ThemeCombo),
                CreateFolder = FolderCheck.IsChecked == true,
                CreateIso = IsoCheck.IsChecked == true
            };
            _running = true;
            _cancellation = new CancellationTokenSource();
            SetEditing(false);
            Progress.Value = 0;
            StatusText.Text = T("Preparing DVD project");
            DetailText.Text = T("Validating media and authoring components");
            // Items are prepared one at a time; a failure or a cancel ends the loop, and authoring
            // never starts.
            foreach (var item in _items)
            {
                await _sourcePreparationService.PrepareAsync(item, _cancellation.Token);
            }
            var result = await _service.AuthorAsync(_items, options, _cancellation.Token);
            _result = result;
            OpenFolderButton.IsEnabled = result.DvdFolder is not null;
            OpenIsoButton.IsEnabled = result.IsoPath is not null;
            // Burning is offered only when an ISO was produced and isoburn.exe exists in the
            // Windows system folder.
            BurnIsoButton.IsEnabled = result.IsoPath is not null
                && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "isoburn.exe"));
            StatusText.Text = T("DVD creation completed");
            DetailText.Text = result.IsoPath ?? result.DvdFolder ?? outputDirectory;
            _completed = true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = T("DVD creation cancelled");
            DetailText.Text = T("Temporary files were cleaned up.");
            Progress.Value = 0;
        }
        catch (OnlineDownloadException exception)
        {
            StatusText.Text = T("Online input download failed");
            DetailText.Text = exception.Message;
            if (!App.IsDiagnosticMode)
            {
                // retry becomes true only when the failure dialog returns true; in diagnostic mode
                // no dialog is shown and no retry happens.
                retry = new OnlineImportFailureDialog(exception.Message, exception.DiagnosticLog) { Owner = this }.ShowDialog() == true;
            }
        }
        catch (Exception exception)
        {
            StatusText.Text = T("DVD creation failed");
            DetailText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, T("Create DVD-Video"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _running = false;
            // Cleared on every exit path so that the next run gets a fresh token.
            _cancellation?.Dispose();
            _cancellation = null;
            SetEditing(true);
            // Overrides what SetEditing(true) just set, leaving Start disabled and turning Cancel
            // into Close.
            if (_completed)
            {
                StartButton.IsEnabled = false;
                CancelButton.Content = T("Close");
            }
        }

        if (retry)
        {
            // Runs after finally has reset _running, so the new call passes the guard, reads the
            // controls again and prepares every item from the start.
            Start_Click(sender, e);
        }
    }

    private void SetEditing(bool enabled)
    {
        DiscTitleText.IsEnabled = enabled;
        StandardCombo.IsEnabled = enabled;
        AspectCombo.IsEnabled = enabled;
        CapacityCombo.IsEnabled = enabled;
        QualityCombo.IsEnabled = enabled;
        ThemeCombo.IsEnabled = enabled;
        FolderCheck.IsEnabled = enabled;
        IsoCheck.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        StartButton.IsEnabled = enabled;
        CancelButton.Content = enabled ? T("Cancel") : T("Cancel DVD creation");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose output folder"),
            InitialDirectory = Directory.Exists(OutputFolderText.Text)
                ? OutputFolderText.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputFolderText.Text = dialog.FolderName;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While a run is active, Cancel only asks it to stop, through both the token and
        // CancelActive; Start_Click's catch then reports the cancellation.
        if (_running)
        {
            _cancellation?.Cancel();
            _service.CancelActive();
            return;
        }
        if (_completed)
        {
            DialogResult = true;
            return;
        }
        Close();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_running)
        {
            return;
        }
        // Closing is refused while a run is active and turned into a cancel request; the user
        // closes again once the run ends.
        e.Cancel = true;
        _cancellation?.Cancel();
        _service.CancelActive();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenPath(_result?.DvdFolder);
    /// <summary>
    /// Opens the folder holding the ISO rather than the ISO itself; a null IsoPath yields null and
    /// OpenPath then does nothing.
    /// </summary>
    private void OpenIso_Click(object sender, RoutedEventArgs e) => OpenPath(Path.GetDirectoryName(_result?.IsoPath));

    private void BurnIso_Click(object sender, RoutedEventArgs e)
    {
        var iso = _result?.IsoPath;
        // Checks again because the ISO may have been moved or deleted after authoring.
        if (iso is null || !File.Exists(iso))
        {
            return;
        }
        var isoBurn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "isoburn.exe");
        if (File.Exists(isoBurn))
        {
            Process.Start(new ProcessStartInfo(isoBurn)
            {
                UseShellExecute = true,
                ArgumentList = { iso }
            });
        }
    }

    private static void OpenPath(string? path)
    {
        // Opens through the shell with the default handler; missing or blank paths are silently
        // ignored.
        if (!string.IsNullOrWhiteSpace(path) && (Directory.Exists(path) || File.Exists(path)))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Parses the selected item's Tag as an enum member name; no selection, no tag or an unknown
    /// name gives default(TEnum), the zero value.
    /// </summary>
    private static TEnum SelectedTag<TEnum>(ComboBox combo) where TEnum : struct =>
        Enum.TryParse(((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString()), out TEnum value)
            ? value
            : default;

    /// <summary>
    /// Example: 1 hour 15 minutes 5 seconds gives "1:15:05", and 9 minutes 3 seconds gives "09:03".
    /// The h format shows only the hours component, so 25 hours prints as "1:00:00".
    /// </summary>
    private static string FormatDuration(TimeSpan value) =>
        value.ToString(value.TotalHours >= 1d ? @"h\:mm\:ss" : @"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    private static bool UsesPalByDefault()
    {
        try
        {
            // Any exception while reading the current region falls back to false, which selects
            // index 0.
            return new[] { "GB", "DE", "FR", "ES", "PT", "IT", "NL", "BE", "RU", "CN", "IN", "ID", "AU", "NZ" }
                .Contains(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks up the English text in the current localization and passes the format arguments along.
    /// </summary>
    private static string T(string english, params object[] arguments)
        => LocalizationService.Current.Text(english, arguments);
}
