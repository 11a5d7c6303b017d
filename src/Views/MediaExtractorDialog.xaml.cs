/*
 * Lets the user pull audio and subtitle tracks, single frames or image sequences out of one media
 * item through MediaExtractionService. On load the dialog probes the file's tracks into an
 * observable collection bound to the grid and preselects some of them. Each extract button checks
 * its own input, then passes a lambda to RunOperationAsync, which owns the per-operation
 * cancellation source, the busy state and the error reporting. Output names come from SafeName
 * plus AvailableFilePath or AvailableDirectoryPath, which pick a path that does not yet exist.
 * Service events are marshalled onto the UI thread, and closing the window cancels everything
 * through the linked lifetime token.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MediaExtractorDialog : Window
{
    /// <summary>
    /// The item's FilePath, Title and Duration feed every probe and extraction request built here.
    /// </summary>
    private readonly MediaItem _item;
    private readonly MediaExtractionService _service;
    /// <summary>
    /// Bound as the grid's item source and filled once, in Window_Loaded.
    /// </summary>
    private readonly ObservableCollection<ExtractableStream> _tracks = new();
    /// <summary>
    /// Every operation token is linked to this source, so cancelling it in Window_Closing stops a
    /// running probe or extraction as well.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Non-null only while a probe or extraction runs; the Cancel button and Escape cancel it, and
    /// the finally blocks dispose it and reset it to null.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Set through SetWorking; it blocks re-entry into RunOperationAsync and switches off the
    /// keyboard shortcuts.
    /// </summary>
    private bool _working;

    public MediaExtractorDialog(MediaItem item, FfmpegLocator locator)
    {
        _item = item;
        _service = new MediaExtractionService(locator);
        // The handlers may be raised off the UI thread, so each one marshals to the Dispatcher;
        // Window_Closing removes both subscriptions.
        _service.ProgressChanged += Service_ProgressChanged;
        _service.BatchItemStarting += Service_BatchItemStarting;

        InitializeComponent();
        TrackGrid.ItemsSource = _tracks;
        ApplyLocalization();
        OutputFolderText.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "Free Video Converter Extractions");
        // The default sequence end is the first 10 seconds, or the whole media if it is shorter: a
        // 4.5 s item gives 4.5 s, and an unknown duration (zero or less) gives 10 s.
        SequenceEndText.Text = SubtitleCue.FormatTime(item.Duration > TimeSpan.Zero
            ? TimeSpan.FromSeconds(Math.Min(10, item.Duration.TotalSeconds))
            : TimeSpan.FromSeconds(10));
    }

    public void ApplyLocalization()
    {
        LocalizationService.Current.Apply(this);
        // Column headers and the Kind binding are set in code so that a later call switches them
        // to the current language as well.
        ExtractColumn.Header = L("Extract");
        KindColumn.Header = L("Kind");
        IndexColumn.Header = "#";
        CodecColumn.Header = L("Codec");
        LanguageColumn.Header = L("Language");
        TitleColumn.Header = L("Title");
        DefaultColumn.Header = L("Default");
        ForcedColumn.Header = L("Forced");
        // The Kind column shows its enum value through a localizing converter instead of the raw
        // name.
        KindColumn.Binding = new System.Windows.Data.Binding("Kind")
        {
            Converter = new LocalizedStreamKindConverter()
        };
        // Existing rows are redrawn so the converter runs again for them.
        TrackGrid.Items.Refresh();
    }

    private static string L(string english, params object[] arguments)
    {
        return LocalizationService.Current.Text(english, arguments);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Window_Loaded sets the busy state directly and does not go through
            // RunOperationAsync.
            SetWorking(true, L("Analyzing media tracks…"));
            _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var tracks = await _service.ProbeExtractableStreamsAsync(_item.FilePath, _operationCancellation.Token);
            foreach (var track in tracks)
            {
                // A track starts selected if it is the default or the only one of its kind: with
                // two audio tracks (one default) and one subtitle, the default audio and the
                // subtitle are ticked and the other audio is not.
                track.IsSelected = track.IsDefault || tracks.Count(candidate => candidate.Kind == track.Kind) == 1;
                _tracks.Add(track);
            }
            StatusText.Text = tracks.Count == 0
                ? L("No extractable audio or subtitle tracks were found.")
                : L("Found {0} extractable track(s).", tracks.Count);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // A cancellation caused by the window closing leaves the status alone; the finally
            // block still runs.
            return;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = L("Cancelled");
        }
        catch (Exception ex)
        {
            ShowError("The media tracks could not be analyzed.", ex);
        }
        finally
        {
            // Nulling the source turns later Cancel clicks into no-ops.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            SetWorking(false);
        }
    }

    private async void ExtractTracks_Click(object sender, RoutedEventArgs e)
    {
        // Commits a checkbox that is still being edited, so its value reaches IsSelected before
        // the selection is read.
        TrackGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        TrackGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The selection is copied into an array before the asynchronous work starts.
        var selected = _tracks.Where(track => track.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            TrackGrid.Focus();
            MessageBox.Show(this, L("Select at least one audio or subtitle track."),
                L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // If another operation is already running, RunOperationAsync returns without calling this
        // lambda.
        await RunOperationAsync(async token =>
        {
            var folder = EnsureOutputFolder();
            var baseName = SafeName(_item.Title);
            var requests = selected.Select(track =>
            {
                // TypeIndex is zero-based and is shown one-based: title "My Clip", audio TypeIndex
                // 0, language "eng" gives "My Clip-audio-1-eng".
                var label = $"{baseName}-{track.Kind.ToString().ToLowerInvariant()}-{track.TypeIndex + 1}-{SafeName(track.Language)}";
                // Each path is resolved to a name that does not exist yet, with a numbered suffix
                // when needed.
                var output = AvailableFilePath(folder, label, MediaExtractionService.SuggestExtension(track));
                return new StreamExtractionRequest(_item.FilePath, track, output, true);
            }).ToArray();

            var result = await _service.ExtractStreamsBatchAsync(requests, token);
            StatusText.Text = L("Completed {0} track extraction(s). No existing file was overwritten.", result.CompletedOutputPaths.Count);
            ProgressText.Text = L("{0} file(s)", result.CompletedOutputPaths.Count);
        });
    }

    private async void ExtractFrame_Click(object sender, RoutedEventArgs e)
    {
        if (!SubtitleCue.TryParseTime(FramePositionText.Text, out var position))
        {
            FramePositionText.Focus();
            FramePositionText.SelectAll();
            MessageBox.Show(this, L("Enter the frame position as HH:MM:SS.mmm."),
                L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The range check is skipped when the duration is unknown (zero or less).
        if (_item.Duration > TimeSpan.Zero && position > _item.Duration)
        {
            FramePositionText.Focus();
            FramePositionText.SelectAll();
            MessageBox.Show(this, L("The requested frame position is after the end of the media."),
                L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunOperationAsync(async token =>
        {
            var folder = EnsureOutputFolder();
            var extension = SelectedTag(FrameFormatCombo, ".png");
            // Position 01:02:03.450 gives the suffix "-frame-01-02-03-450", so the name holds no
            // ':' characters.
            var snapshotName = SafeName(_item.Title) + "-frame-" + position.ToString(@"hh\-mm\-ss\-fff", CultureInfo.InvariantCulture);
            var output = AvailableFilePath(folder, snapshotName, extension);
            var request = new FrameExtractionRequest(_item.FilePath, position, output, 2, SelectedMaximumWidth());
            var result = await _service.ExtractFrameAsync(request, token);
            // The first returned path is the saved image.
            StatusText.Text = L("Frame saved: {0}", Path.GetFileName(result.OutputPaths[0]));
            ProgressText.Text = SubtitleCue.FormatTime(position);
        });
    }

    private async void ExtractSequence_Click(object sender, RoutedEventArgs e)
    {
        // The end is parsed only after the start parses, and it must be strictly later than the
        // start.
        if (!SubtitleCue.TryParseTime(SequenceStartText.Text, out var start)
            || !SubtitleCue.TryParseTime(SequenceEndText.Text, out var end)
            || end <= start)
        {
            SequenceStartText.Focus();
            SequenceStartText.SelectAll();
            MessageBox.Show(this, L("Enter a valid start and a later end using HH:MM:SS.mmm."),
                L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The interval is parsed in the invariant culture, so "0.5" needs a dot. IsFinite is what
        // rejects NaN, because NaN fails both relational patterns.
        if (!double.TryParse(SequenceIntervalText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var intervalSeconds)
            || !double.IsFinite(intervalSeconds)
            || intervalSeconds is < 0.04 or > 86400)
        {
            SequenceIntervalText.Focus();
            SequenceIntervalText.SelectAll();
            MessageBox.Show(this, L("Enter an interval from 0.040 to 86400 seconds."),
                L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A 50 ms tolerance past the duration lets an end typed as the rounded duration pass.
        if (_item.Duration > TimeSpan.Zero && end > _item.Duration + TimeSpan.FromMilliseconds(50))
        {
            SequenceEndText.Focus();
            SequenceEndText.SelectAll();
            MessageBox.Show(this, L("The image-sequence end is after the end of the media."),
                L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Start 0, end 10 s and interval 0.04 give ceil(250) = 250 frames. Above 100000 the user
        // must confirm, and any answer but Yes stops here.
        var estimatedFrames = Math.Ceiling((end - start).TotalSeconds / intervalSeconds);
        if (estimatedFrames > 100000
            && MessageBox.Show(this, L("This will create approximately {0:N0} images. Continue?", estimatedFrames),
                L("Large image sequence"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(async token =>
        {
            var baseFolder = EnsureOutputFolder();
            // The folder name carries the start down to seconds, for example
            // "Clip-frames-00-01-30".
            var name = SafeName(_item.Title) + "-frames-" + start.ToString(@"hh\-mm\-ss", CultureInfo.InvariantCulture);
            // A new directory name is picked that exists as neither a file nor a directory.
            var directory = AvailableDirectoryPath(baseFolder, name);
            var request = new ImageSequenceExtractionRequest(
                _item.FilePath,
                start,
                end,
                TimeSpan.FromSeconds(intervalSeconds),
                directory,
                SelectedTag(SequenceFormatCombo, ".png"),
                2,
                SelectedMaximumWidth());
            var result = await _service.ExtractImageSequenceAsync(request, token);
            StatusText.Text = L("Image sequence completed: {0} frame(s) in {1}", result.OutputPaths.Count, Path.GetFileName(directory));
            ProgressText.Text = L("{0} frame(s)", result.OutputPaths.Count);
        });
    }

    /// <summary>
    /// Single entry point for all three extraction kinds; while _working is set the call is dropped
    /// silently. On success the bar is forced to 100.
    /// </summary>
    private async Task RunOperationAsync(Func<CancellationToken, Task> operation)
    {
        if (_working)
        {
            return;
        }

        // The linked source is created before SetWorking, so Cancel has something to act on as
        // soon as it is enabled.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        SetWorking(true, L("Preparing extraction…"));
        try
        {
            await operation(_operationCancellation.Token);
            ProgressBar.Value = 100;
        }
        catch (MediaExtractionBatchCanceledException ex)
        {
            // Batch exceptions are handled ahead of the general handlers so the number of finished
            // outputs is still reported.
            SetBatchInterruptionStatus(L("Extraction cancelled. Incomplete staging output was removed.") + " "
                + L("Completed {0} track extraction(s). No existing file was overwritten.", ex.CompletedOutputPaths.Count),
                ex.CompletedOutputPaths);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = L("Extraction cancelled. Incomplete staging output was removed.");
            ProgressText.Text = L("Cancelled");
            ProgressBar.Value = 0;
        }
        catch (MediaExtractionBatchFailedException ex)
        {
            // The inner exception is shown when there is one, so its message and diagnostics data
            // reach the user.
            ShowError("The extraction could not be completed.", ex.InnerException ?? ex);
            SetBatchInterruptionStatus(L("The extraction could not be completed.") + " "
                + L("Completed {0} track extraction(s). No existing file was overwritten.", ex.CompletedOutputPaths.Count),
                ex.CompletedOutputPaths);
        }
        catch (Exception ex)
        {
            ShowError("The extraction could not be completed.", ex);
        }
        finally
        {
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            SetWorking(false);
        }
    }

    private void Service_BatchItemStarting(object? sender, MediaExtractionBatchItemStarting e)
    {
        // The handler posts itself back onto the UI thread when it is raised from another thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Service_BatchItemStarting(sender, e));
            return;
        }
        StatusText.Text = L("Extracting track {0} of {1}: {2}", e.ItemNumber, e.TotalItems, LocalizedTrackDisplayName(e.Request.Stream));
    }

    /// <summary>
    /// Shows an interrupted batch's result and also announces it through the automation ItemStatus.
    /// </summary>
    private void SetBatchInterruptionStatus(string message, IReadOnlyList<string> completedOutputPaths)
    {
        var completed = completedOutputPaths.Count;
        StatusText.Text = message;
        System.Windows.Automation.AutomationProperties.SetItemStatus(StatusText, StatusText.Text);
        ProgressText.Text = L("{0} file(s)", completed);
        // The bar drops to 0 only when nothing finished; otherwise it keeps the last reported
        // progress.
        ProgressBar.Value = completed == 0 ? 0 : ProgressBar.Value;
    }

    private void Service_ProgressChanged(object? sender, MediaExtractionProgress e)
    {
        // Always queued asynchronously. A percent of 42.6 shows as "43%".
        Dispatcher.BeginInvoke(() =>
        {
            ProgressBar.Value = e.Percent;
            ProgressText.Text = $"{e.Percent:0}%";
            if (!string.IsNullOrWhiteSpace(e.Operation))
            {
                // Operation and Detail are localized separately, and the detail goes through
                // LocalizeProgressDetail.
                StatusText.Text = L(e.Operation) + " · " + LocalizeProgressDetail(e.Detail);
            }
        });
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var track in _tracks)
        {
            track.IsSelected = true;
        }
        // The rows are redrawn so the checkboxes show the new values.
        TrackGrid.Items.Refresh();
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var track in _tracks)
        {
            track.IsSelected = false;
        }
        TrackGrid.Items.Refresh();
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // If the typed folder does not exist, the picker opens in the Videos folder. The text
        // changes only when the user confirms.
        var dialog = new OpenFolderDialog
        {
            Title = L("Choose extraction output folder"),
            InitialDirectory = Directory.Exists(OutputFolderText.Text) ? OutputFolderText.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputFolderText.Text = dialog.FolderName;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created if it is missing before the shell opens it; failures go to
            // ShowError.
            var folder = EnsureOutputFolder();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError("The output folder could not be opened.", ex);
        }
    }

    /// <summary>
    /// Throws on a blank path. Inside RunOperationAsync that lands in the general handler and
    /// ShowError. A relative path is resolved against the current directory.
    /// </summary>
    private string EnsureOutputFolder()
    {
        var requested = OutputFolderText.Text.Trim();
        if (string.IsNullOrWhiteSpace(requested))
        {
            throw new InvalidOperationException("Choose an output folder.");
        }
        var folder = Path.GetFullPath(requested);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Tries "name.ext", then "name (2).ext", "name (3).ext" up to "name (10000).ext", checking for
    /// both files and directories. It only checks; nothing is created here.
    /// </summary>
    private static string AvailableFilePath(string folder, string baseName, string extension)
    {
        for (var suffix = 0; suffix < 10000; suffix++)
        {
            var candidate = Path.Combine(folder, suffix == 0 ? baseName + extension : $"{baseName} ({suffix + 1}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new IOException("No available output name could be reserved.");
    }

    /// <summary>
    /// Same numbering scheme as AvailableFilePath, without an extension.
    /// </summary>
    private static string AvailableDirectoryPath(string folder, string baseName)
    {
        for (var suffix = 0; suffix < 10000; suffix++)
        {
            var candidate = Path.Combine(folder, suffix == 0 ? baseName : $"{baseName} ({suffix + 1})");
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new IOException("No available output folder name could be reserved.");
    }

    /// <summary>
    /// "  a:b?.  " is trimmed to "a:b?.", the invalid ':' and '?' become "a_b_.", and trimming
    /// spaces and dots gives "a_b_". The result is cut to 96 characters, and a name that ends up
    /// empty becomes "media".
    /// </summary>
    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var builder = new StringBuilder(value.Length);
        foreach (var character in value.Trim())
        {
            builder.Append(invalid.Contains(character) || char.IsControl(character) ? '_' : character);
        }
        var sanitized = builder.ToString().Trim(' ', '.');
        return string.IsNullOrWhiteSpace(sanitized) ? "media" : sanitized[..Math.Min(96, sanitized.Length)];
    }

    private int? SelectedMaximumWidth()
    {
        // An empty tag, a non-numeric tag or no selection gives null.
        return int.TryParse(SelectedTag(MaximumWidthCombo, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ? width : null;
    }

    private static string SelectedTag(ComboBox combo, string fallback)
    {
        // No selection, a non-ComboBoxItem or a missing Tag all yield the fallback.
        return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
    }

    /// <summary>
    /// Cancel is enabled only while working; a status, when given, is also announced through the
    /// automation ItemStatus.
    /// </summary>
    private void SetWorking(bool working, string? status = null)
    {
        _working = working;
        ExtractTracksButton.IsEnabled = !working;
        ExtractFrameButton.IsEnabled = !working;
        ExtractSequenceButton.IsEnabled = !working;
        TrackGrid.IsEnabled = !working;
        OutputFolderText.IsEnabled = !working;
        ModeTabs.IsEnabled = !working;
        CancelWorkButton.IsEnabled = working;
        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusText.Text = status;
            System.Windows.Automation.AutomationProperties.SetItemStatus(StatusText, status);
        }
    }

    private void ModeTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before the named buttons are
        // assigned.
        if (ExtractTracksButton is null || ExtractFrameButton is null)
        {
            return;
        }
        // Enter triggers the active tab's main action: tracks on tab 0, a single frame on tab 1,
        // and nothing on other tabs.
        ExtractTracksButton.IsDefault = ModeTabs.SelectedIndex == 0;
        ExtractFrameButton.IsDefault = ModeTabs.SelectedIndex == 1;
    }

    private void CancelWork_Click(object sender, RoutedEventArgs e)
    {
        _operationCancellation?.Cancel();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // During an extraction, Escape first cancels the operation
            // instead of closing the dialog.
            if (_working)
            {
                _operationCancellation?.Cancel();
            }
            else
            {
                Close();
            }
            // Escape is always consumed, whether it cancelled the operation or closed the window.
            e.Handled = true;
            return;
        }
        // Every shortcut below is ignored while an operation runs. Modifiers are compared for
        // equality, so Ctrl+Shift+A does not match Ctrl+A.
        if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control && !_working)
        {
            BrowseOutput_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control
            && ModeTabs.SelectedIndex == 0 && !_working)
        {
            SelectAll_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.A && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
            && ModeTabs.SelectedIndex == 0 && !_working)
        {
            ClearSelection_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Ctrl+Shift+E runs the image sequence and works only on tab 1, the same tab where Ctrl+E
        // extracts a single frame.
        if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
            && ModeTabs.SelectedIndex == 1 && !_working)
        {
            ExtractSequence_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Ctrl+E extracts tracks on tab 0 and a single frame on any other tab.
        if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control && !_working)
        {
            if (ModeTabs.SelectedIndex == 0)
            {
                ExtractTracks_Click(sender, e);
            }
            else
            {
                ExtractFrame_Click(sender, e);
            }
            e.Handled = true;
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The operation is cancelled and the handlers are detached before the lifetime source is
        // cancelled and disposed.
        _operationCancellation?.Cancel();
        _service.ProgressChanged -= Service_ProgressChanged;
        _service.BatchItemStarting -= Service_BatchItemStarting;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Audio with TypeIndex 1, codec aac, language eng and title "Commentary" gives "Audio 2 · aac
    /// · eng · Commentary" in English.
    /// </summary>
    private static string LocalizedTrackDisplayName(ExtractableStream track)
    {
        var title = string.IsNullOrWhiteSpace(track.Title) ? string.Empty : " · " + track.Title;
        var kind = L(track.Kind == ExtractableStreamKind.Audio ? "Audio" : "Subtitle");
        return $"{kind} {track.TypeIndex + 1} · {track.Codec} · {track.Language}{title}";
    }

    /// <summary>
    /// "Completed · 120 frames" is split so that 120 fills a localized template; any other detail
    /// is looked up whole as a text key.
    /// </summary>
    private static string LocalizeProgressDetail(string detail)
    {
        const string framePrefix = "Completed · ";
        const string frameSuffix = " frames";
        if (detail.StartsWith(framePrefix, StringComparison.Ordinal)
            && detail.EndsWith(frameSuffix, StringComparison.Ordinal)
            && int.TryParse(detail[framePrefix.Length..^frameSuffix.Length], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
        {
            return L("Completed · {0} frames", count);
        }
        return L(detail);
    }

    /// <summary>
    /// "The media engine created 98 frames; 100 were expected." gives the counts "98" and "100" for
    /// the localized template; other messages are looked up whole.
    /// </summary>
    private static string LocalizeExceptionMessage(string message)
    {
        const string prefix = "The media engine created ";
        const string suffix = " were expected.";
        if (message.StartsWith(prefix, StringComparison.Ordinal)
            && message.EndsWith(suffix, StringComparison.Ordinal))
        {
            var counts = message[prefix.Length..^suffix.Length].Split(" frames; ", 2, StringSplitOptions.None);
            if (counts.Length == 2)
            {
                return L("The media engine created {0} frames; {1} were expected.", counts[0], counts[1]);
            }
        }
        return L(message);
    }

    /// <summary>
    /// The message is an English key that gets localized. Diagnostics stored under DiagnosticsKey
    /// in the exception's Data are appended after a blank line, and the status and progress texts
    /// switch to the failure state.
    /// </summary>
    private void ShowError(string message, Exception exception)
    {
        var detail = LocalizeExceptionMessage(exception.Message);
        if (exception.Data[MediaEngineProcess.DiagnosticsKey] is string diagnostics && !string.IsNullOrWhiteSpace(diagnostics))
        {
            detail += Environment.NewLine + Environment.NewLine + diagnostics;
        }
        MessageBox.Show(this, L(message) + Environment.NewLine + Environment.NewLine + detail,
            L("Media extractor"), MessageBoxButton.OK, MessageBoxImage.Warning);
        StatusText.Text = L(message);
        ProgressText.Text = L("Failed");
    }
}
