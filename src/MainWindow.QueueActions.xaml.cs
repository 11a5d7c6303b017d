/*
 * Handles the main window's queue actions: cancelling work, per-item editing and job overrides,
 * retries, conversion history, reordering and removal, output-folder choice, preset selection,
 * drag-and-drop, and theme and language switches. Most handlers do nothing while `_isConverting`
 * is set, which keeps the queue and its items unchanged during a run. Changes that should be
 * persisted set `_isDirty` and call `_recoveryAutosave.Schedule()`. Retries run through
 * `RetryItemsAsync`, which sets the shared conversion state (flags, cancellation source, resume
 * signal) and always resets it in its `finally` block.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only one operation is cancelled per click, checked in order: disc import first, then online
    /// link lookup, then conversion. Disabling the button stops repeat clicks while the stop is in
    /// progress.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_discImportCancellation is not null)
        {
            CancelButton.IsEnabled = false;
            DetailStatusText.Text = T("Stopping disc import…");
            _discImportCancellation.Cancel();
            return;
        }
        if (_onlineDownloadCancellation is not null)
        {
            CancelButton.IsEnabled = false;
            DetailStatusText.Text = T("Stopping link lookup…");
            _onlineDownloadCancellation.Cancel();
            _onlineMediaService.CancelActive();
            return;
        }
        if (!_isConverting) return;
        CancelButton.IsEnabled = false;
        DetailStatusText.Text = T("Stopping conversion and cleaning the partial output…");
        _conversionCancellation?.Cancel();
        // Completes any pending resume signal as cancelled, so a queue paused after the current
        // file does not stay waiting for a resume.
        _resumeQueueSignal?.TrySetCanceled();
        // The service is also stopped directly rather than relying only on the token being
        // observed.
        _conversionService.CancelActive();
    }

    private void EditItem_Click(object sender, RoutedEventArgs e)
    {
        // The row button's `Tag` carries the queue item it belongs to.
        if (!_isConverting && sender is Button { Tag: MediaItem item })
            OpenEditor(item);
    }

    private void TrackSelection_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || sender is not Button { Tag: MediaItem item }) return;
        if (!item.CanEditSource)
        {
            ShowPendingOnlineInputMessage();
            return;
        }
        // The queue state is refreshed only when the dialog is confirmed.
        if (new TrackSelectionDialog(item) { Owner = this }.ShowDialog() == true) UpdateQueueState();
    }

    private void JobSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || sender is not Button { Tag: MediaItem item } ||
            PresetCombo.SelectedItem is not ConversionPreset selectedPreset) return;
        // These are the main window's current settings, used when the item has no overrides of its
        // own.
        var current = CreateCurrentSettings(selectedPreset, OutputFolderText.Text.Trim(), false);
        var initial = item.JobOptions?.ToSettings(_joinStrategy) ?? current;
        // Video presets are offered only for items with video, and other presets only for items
        // with audio.
        var availablePresets = PresetCatalog.All
            .Where(preset => preset.SupportsVideo ? item.HasVideo : item.HasAudio)
            .ToList();
        // If the item's stored preset does not fit this item, every initial value falls back to
        // the window settings, not just the preset.
        if (!availablePresets.Any(preset => preset.Id == initial.Preset.Id)) initial = current;
        // The audio bitrate goes in as text such as "192 kbps" and is parsed back below, using the
        // preset's default if parsing fails.
        var dialog = new OutputSettingsDialog(
            availablePresets, initial.Preset, initial.OutputDirectory, initial.Resolution,
            initial.FrameRate, $"{initial.AudioBitrate} kbps", initial.Quality,
            initial.UseHardwareAcceleration, initial.PreserveMetadata,
            initial.PreserveAllTracks, initial.HdrHandling, emphasizeConvert: false,
            initial.RateMode, initial.VideoBitrateKbps, initial.TargetSizeMb, initial.TwoPass,
            _joinStrategy, jobMode: true) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Replaces any earlier overrides as a whole rather than merging them.
        item.JobOptions = new JobConversionOptions
        {
            PresetId = dialog.SelectedPreset.Id,
            OutputDirectory = dialog.OutputFolder,
            Resolution = dialog.Resolution,
            FrameRate = dialog.FrameRate,
            AudioBitrate = ParseBitrate(dialog.AudioBitrate, dialog.SelectedPreset.DefaultAudioBitrate),
            Quality = dialog.Quality,
            UseHardwareAcceleration = dialog.UseHardwareAcceleration,
            PreserveMetadata = dialog.PreserveMetadata,
            PreserveAllTracks = dialog.PreserveAllTracks,
            HdrHandling = dialog.HdrHandling,
            RateMode = dialog.RateMode,
            VideoBitrateKbps = dialog.VideoBitrateKbps,
            TargetSizeMb = dialog.TargetSizeMb,
            TwoPass = dialog.TwoPass
        };
        _isDirty = true;
        _recoveryAutosave.Schedule();
    }

    private void ClearJobSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || sender is not FrameworkElement { Tag: MediaItem item }) return;
        // A null value makes the item follow the window settings again, because the settings
        // lookup falls back to them.
        item.JobOptions = null;
        _isDirty = true;
        _recoveryAutosave.Schedule();
    }

    private async void RetryItem_Click(object sender, RoutedEventArgs e)
    {
        // Only items that report `CanRetry` are retried individually.
        if (!_isConverting && sender is FrameworkElement { Tag: MediaItem item } && item.CanRetry)
        {
            await RetryItemsAsync([item]);
        }
    }

    private async void RetryFailed_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting) return;
        var failed = _mediaItems.Where(item => item.CanRetry).ToList();
        if (failed.Count > 0) await RetryItemsAsync(failed);
    }

    private async Task RetryItemsAsync(IReadOnlyList<MediaItem> items)
    {
        // Does nothing without a selected preset or with an empty list.
        if (PresetCombo.SelectedItem is not ConversionPreset preset || items.Count == 0) return;
        var settings = CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), false);
        _isConverting = true;
        _isJoinConversion = false;
        _pauseAfterCurrent = false;
        ToggleEditing(false);
        // Linked to the window lifetime token, so closing the window also cancels the retry.
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OverallStatusText.Text = T("Retrying {0} failed job(s)…", items.Count);
        try
        {
            var results = await ConvertQueuedItemsAsync(items, settings, true, _conversionCancellation.Token);
            var succeeded = results.Count(result => result.Success);
            // For example, 3 results with 2 successes shows "2 succeeded; 1 failed".
            OverallStatusText.Text = T("Retry completed: {0} succeeded; {1} failed", succeeded, results.Count - succeeded);
            // Shows the first failure's error, or a success message when nothing failed.
            DetailStatusText.Text = results.FirstOrDefault(result => !result.Success)?.Error
                ?? T("Every retried output was finalized successfully.");
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Retry cancelled");
            DetailStatusText.Text = T("Partial output cleanup was requested.");
        }
        finally
        {
            // Runs after success, failure or cancellation: it clears the run flags, cancels and
            // drops the resume signal, disposes the token source, and puts the pause button back
            // to its default text and icon.
            _isConverting = false;
            _pauseAfterCurrent = false;
            _resumeQueueSignal?.TrySetCanceled();
            _resumeQueueSignal = null;
            _conversionCancellation?.Dispose();
            _conversionCancellation = null;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
            IconAssist.SetName(PauseQueueButton, "pause");
            // Editing is not re-enabled while the window is closing.
            if (!_isClosing) ToggleEditing(true);
        }
        // The online-failure retry offer comes only after the state above has been reset.
        if (!_isClosing) await OfferOnlineFailureRetryAsync();
    }

    private void ViewLog_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: MediaItem { HasDiagnosticLog: true } item })
            new JobLogWindow(item.FileName, item.DiagnosticLog, item.LastError) { Owner = this }.ShowDialog();
    }

    private void OnlineImportLog_Click(object sender, RoutedEventArgs e)
    {
        // The online import log opens only when one has been captured.
        if (string.IsNullOrWhiteSpace(_lastOnlineDiagnosticLog)) return;
        new JobLogWindow(T("Online video"), _lastOnlineDiagnosticLog, _lastOnlineDiagnosticError) { Owner = this }.ShowDialog();
    }

    private void MoreJobActions_Click(object sender, RoutedEventArgs e)
    {
        // The menu is attached to the button and localized each time before it opens.
        if (_isConverting || sender is not Button button || button.ContextMenu is not { } menu) return;

        menu.PlacementTarget = button;
        LocalizationService.Current.Apply(menu);
        menu.IsOpen = true;
    }

    private async void ConversionHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting) return;
        var history = new HistoryWindow(_historyService) { Owner = this };
        // Continues only when the dialog was confirmed and the chosen entry can be retried.
        if (history.ShowDialog() != true || history.RetryEntry is not { CanRetry: true } entry) return;
        // Only the entry's first input path is used to find or re-add the item.
        var path = entry.InputPaths[0];
        var item = _mediaItems.FirstOrDefault(x => x.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            // If the path is not queued, it is added and then searched for again, comparing paths
            // case-insensitively. If adding fails, the handler stops.
            await AddPathsAsync([path]);
            item = _mediaItems.FirstOrDefault(x => x.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        }
        if (item is null) return;
        // Restores the stored job options but does not start converting; the user reviews them and
        // chooses Convert.
        item.JobOptions = entry.JobOptions;
        MediaList.SelectedItem = item;
        MediaList.ScrollIntoView(item);
        OverallStatusText.Text = T("Queued again from conversion history");
        DetailStatusText.Text = T("Review the restored job settings, then choose Convert.");
        UpdateQueueState();
    }

    private void TryRecordHistory(ConversionHistoryEntry entry)
    {
        // Any failure to append history is swallowed, so recording history never interrupts the
        // caller.
        try { _historyService.Append(entry); }
        catch (Exception) { }
    }

    private void OpenEditor(MediaItem item)
    {
        if (_isConverting) return;
        if (!item.CanEditSource)
        {
            ShowPendingOnlineInputMessage();
            return;
        }
        var dialog = new EditMediaDialog(item, _locator) { Owner = this };
        // The dialog title and apply-button text depend on whether the window is in join mode.
        dialog.Title = T(_joinMode ? "Edit and trim" : "Cut video");
        LocalizationService.Current.SetLocalizedContent(dialog.ApplyButton, _joinMode ? "Apply edits" : "Apply cut");
        if (dialog.ShowDialog() == true)
        {
            // The item's edit summary and the queue state are refreshed only after the edits are
            // applied.
            item.NotifyEditSummary();
            UpdateQueueState();
        }
    }

    private void BatchApply_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || _mediaItems.Count < 2)
        {
            MessageBox.Show(this, T("Add at least two items before applying settings in batch."),
                T("Apply settings in batch"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selected = MediaList.SelectedItems.Cast<MediaItem>().ToArray();
        // The source is the focused item, or the first queued item if nothing is focused.
        var source = MediaList.SelectedItem as MediaItem ?? _mediaItems[0];
        // Targets are the other selected items. If only the source is selected, every other queued
        // item becomes a target. For example, selecting A and C with A focused targets only C,
        // while selecting just A targets everything except A.
        var explicitTargets = selected.Where(item => !ReferenceEquals(item, source)).ToArray();
        if (explicitTargets.Length == 0)
            explicitTargets = _mediaItems.Where(item => !ReferenceEquals(item, source)).ToArray();

        var dialog = new BatchApplyDialog(_mediaItems.ToList(), source, explicitTargets) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null) return;

        _isDirty = true;
        _recoveryAutosave.Schedule();
        UpdateQueueState();
        var result = dialog.Result;
        // A longer message is shown when video-only or track-layout settings were skipped for some
        // targets.
        DetailStatusText.Text = result.SkippedVideoSettings == 0 && result.SkippedTrackSelections == 0
            ? T("Settings applied to {0} item(s).", result.ChangedItems)
            : T("Settings applied to {0} item(s); {1} video-only and {2} track-layout setting(s) were skipped.",
                result.ChangedItems, result.SkippedVideoSettings, result.SkippedTrackSelections);
    }

    private void OpenOutput_Click(object sender, RoutedEventArgs e)
    {
        // Opens the output with the shell only when the path is non-empty and still exists as a
        // file or folder.
        if (sender is Button { Tag: MediaItem { OutputPath: { Length: > 0 } path } } && (File.Exists(path) || Directory.Exists(path)))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int offset)
    {
        if (_isConverting || MediaList.SelectedItem is not MediaItem item) return;
        var oldIndex = _mediaItems.IndexOf(item);
        // The clamp keeps the index in range. For example, moving the first item up gives 0 again,
        // which equals the old index, so nothing happens.
        var newIndex = Math.Clamp(oldIndex + offset, 0, _mediaItems.Count - 1);
        if (oldIndex == newIndex) return;
        _mediaItems.Move(oldIndex, newIndex);
        // Reselects and scrolls to the item so it stays in focus after the move.
        MediaList.SelectedItem = item;
        MediaList.ScrollIntoView(item);
        UpdateQueueState();
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting) return;
        // The selection is copied first because removing items changes `SelectedItems` during the
        // loop.
        foreach (var item in MediaList.SelectedItems.Cast<MediaItem>().ToList())
        {
            // Prepared disc titles are released and the source identity is dropped from
            // `_knownPaths` along with each removed item.
            ReleasePreparedDiscTitles([item]);
            _knownPaths.Remove(item.SourceIdentity);
            _mediaItems.Remove(item);
        }
        UpdateQueueState();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || _mediaItems.Count == 0) return;
        // Disc titles are released before the collections are emptied, while the items can still
        // be reached.
        ReleasePreparedDiscTitles(_mediaItems);
        _mediaItems.Clear(); _knownPaths.Clear();
        OverallStatusText.Text = T("Queue cleared");
        DetailStatusText.Text = T("Drop media here or choose Add files.");
        UpdateQueueState();
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // Starts in the current output folder if it exists, otherwise in the user's Videos folder.
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose output folder"),
            InitialDirectory = Directory.Exists(OutputFolderText.Text)
                ? OutputFolderText.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true) OutputFolderText.Text = dialog.FolderName;
    }

    private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so that a not-yet-existing output folder can still be
            // opened. Any failure to create or open it shows a warning.
            Directory.CreateDirectory(OutputFolderText.Text);
            Process.Start(new ProcessStartInfo(OutputFolderText.Text) { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(this, T("The selected output folder could not be created or opened."),
                T("Output folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PresetCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset) return;
        PresetDescriptionText.Text = preset.LocalizedDescription;
        // Preset defaults are applied only when they are positive, so zero leaves the user's
        // current value in place.
        if (preset.DefaultQuality > 0) QualitySlider.Value = preset.DefaultQuality;
        if (preset.DefaultAudioBitrate > 0) SelectComboByContent(AudioBitrateCombo, preset.DefaultAudioBitrate + " kbps", 2);
        // Remux presets and presets without video disable the video-encoding controls.
        var encodesVideo = preset.SupportsVideo && !preset.IsRemux;
        ResolutionCombo.IsEnabled = encodesVideo;
        FrameRateCombo.IsEnabled = encodesVideo;
        QualitySlider.IsEnabled = encodesVideo;
        // Hardware acceleration is offered only for the three listed encoders, and only when video
        // is encoded.
        HardwareCheck.IsEnabled = encodesVideo && preset.VideoEncoder is "libx264" or "libx265" or "libaom-av1";
        SyncJoinState();
        UpdateModeUi();
        // If the visible format page lacks this preset, jumps to the first page that has it. If no
        // page has it, the page stays as it is.
        if (!OutputPages[_formatPage].Any(target => target.PresetId == preset.Id))
        {
            for (var page = 0; page < OutputPages.Count; page++)
                if (OutputPages[page].Any(target => target.PresetId == preset.Id))
                {
                    _formatPage = page;
                    break;
                }
        }
        UpdateFormatPage();
        // Changes are marked only after loading and not while a project is being loaded, so
        // selections made in code then are not counted as user edits.
        if (IsLoaded && !_isLoadingProject)
        {
            _isDirty = true;
            _recoveryAutosave.Schedule();
        }
    }

    private void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The button may still be null if selection changes while the window is initializing.
        if (PreviewSampleButton is not null)
        {
            // Falls back to the first queued item when nothing is selected.
            var item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
            PreviewSampleButton.IsEnabled = !_isConverting && item is { CanEditSource: true, HasVideo: true };
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Drops are accepted only for file lists and only when no conversion is running.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_isConverting
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_isConverting || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Folders are expanded into their media files while plain paths pass through. `SelectMany`
        // is lazy, so this runs only when `AddPathsAsync` enumerates it.
        var files = paths.SelectMany(x => Directory.Exists(x) ? EnumerateMediaFilesSafe(x) : [x]);
        // The add runs without being awaited, so the drop handler returns at once.
        _ = AddPathsAsync(files);
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void CliHelp_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, FreeVideoConverter.Diagnostics.CliConversionRunner.HelpText,
            T("Command-line help"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void WatchFolder_Click(object sender, RoutedEventArgs e)
    {
        new WatchFolderWindow { Owner = this }.ShowDialog();
    }

    private void ThemeMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string mode })
        {
            ThemeService.Current.Apply(mode);
            // Stores the mode the theme service reports, not the raw button tag.
            _appSettings.ThemeMode = ThemeService.Current.Mode;
            UpdateThemeButtons();
        }
    }

    private void ThemeService_ThemeChanged(object? sender, EventArgs e)
    {
        UpdateThemeButtons();
        // Both the theme toggles and the format page are refreshed when the theme changes.
        UpdateFormatPage();
    }

    private void UpdateThemeButtons()
    {
        LightModeButton.IsChecked = ThemeService.Current.Mode == "Light";
        DarkModeButton.IsChecked = ThemeService.Current.Mode == "Dark";
    }

    private void UpdateDvdImportLabel()
    {
        // Puts each part of the translated label on its own line wherever it contains " / ".
        DvdImportLabel.Text = LocalizationService.Current.Text("DVD / Blu-ray").Replace(" / ", "\n");
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || LanguageCombo.SelectedItem is not LanguageOption option) return;
        // Checks, in the old language, whether the status lines still show one of these initial
        // messages, so they can be retranslated after the switch. Any other status text is left as
        // it is.
        var initialStatus = new[] { "Ready", "Ready — add files to begin", "Ready — add videos to join",
            "Ready — add a video to cut", "Arrange the clips in output order",
            "Edit each video to select the part to keep" }
            .FirstOrDefault(key => OverallStatusText.Text == T(key));
        var initialDetail = new[] { "All processing stays on this computer.",
            "Add two or more videos, arrange their order, edit each clip if needed, then join.",
            "Open Edit / Trim, preview the video, then set the exact part to keep." }
            .FirstOrDefault(key => DetailStatusText.Text == T(key));
        LocalizationService.Current.SetLanguage(option.Code);
        if (initialStatus is not null) OverallStatusText.Text = T(initialStatus);
        if (initialDetail is not null) DetailStatusText.Text = T(initialDetail);
        UpdateDvdImportLabel();
        _appSettings.Language = option.Code;
        // Each item is notified so its displayed text updates for the new language.
        foreach (var item in _mediaItems) item.NotifyLocalizationChanged();
        PresetCombo.Items.Refresh();
        UpdateQueueState();
        LocalizationService.Current.Apply(this);
        // Applies the localization again at Loaded priority, so elements created after this point
        // are also translated.
        Dispatcher.BeginInvoke(() => LocalizationService.Current.Apply(this), System.Windows.Threading.DispatcherPriority.Loaded);
        // The language choice is saved to both the recovery data and the settings.
        SaveRecovery();
        SaveSettings();
    }
}
