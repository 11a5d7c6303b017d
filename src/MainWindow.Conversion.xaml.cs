/*
 * Handles the conversion side of the main window: filling the queue by probing files, applying
 * preset and output-settings dialogs, running conversions, making a ten-second sample and cleaning
 * up sample folders. Dialog results are copied back into the window's controls and into the rate,
 * bitrate, target-size, two-pass and join-strategy fields, and CreateCurrentSettings later reads
 * all of them into one ConversionSettings snapshot. A conversion runs either as one join job or as
 * a sequential per-item queue. Convert_Click sets the shared flags _isConverting,
 * _isJoinConversion and _pauseAfterCurrent before its first await and clears them in its finally
 * block. The pause button and the queue loop share _resumeQueueSignal.
 */
using System.IO;
using System.Threading.Channels;
using FreeVideoConverter.Services;
using FreeVideoConverter.Models;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FreeVideoConverter.Controls;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the custom preset dialog with the current settings and, if a profile is applied,
    /// writes that profile's values into the window's controls and rate fields, then persists them.
    /// </summary>
    private void CustomPresets_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || PresetCombo.SelectedItem is not ConversionPreset preset)
            return;
        // The dialog is seeded with joinFiles false, so the profile it edits never carries the
        // join mode.
        var dialog = new CustomPresetDialog(CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), false)) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.AppliedProfile is not { } profile)
            return;
        // The current output folder and join strategy are passed into the profile's settings, so
        // applying a custom preset leaves both unchanged.
        var settings = profile.ToSettings(OutputFolderText.Text.Trim(), _joinStrategy);
        SelectPreset(settings.Preset.Id);
        SelectComboByContent(ResolutionCombo, settings.Resolution, 0);
        SelectComboByContent(FrameRateCombo, settings.FrameRate, 0);
        SelectComboByContent(AudioBitrateCombo, $"{settings.AudioBitrate} kbps", 2);
        QualitySlider.Value = settings.Quality;
        HardwareCheck.IsChecked = settings.UseHardwareAcceleration;
        MetadataCheck.IsChecked = settings.PreserveMetadata;
        TracksCheck.IsChecked = settings.PreserveAllTracks;
        SelectComboByContent(HdrCombo, settings.HdrHandling.ToString(), 0);
        // Rate mode, bitrate, target size and two-pass have no control in the window. They live
        // only in these fields, which CreateCurrentSettings reads.
        _rateMode = settings.RateMode;
        _videoBitrateKbps = settings.VideoBitrateKbps;
        _targetSizeMb = settings.TargetSizeMb;
        _twoPass = settings.TwoPass;
        // The window is marked dirty and a recovery autosave is scheduled before the settings are
        // saved, so both paths see the new values.
        _isDirty = true;
        _recoveryAutosave.Schedule();
        SaveSettings();
        OverallStatusText.Text = T("Applied custom preset “{0}”", profile.Name);
        DetailStatusText.Text = profile.Summary;
    }

    /// <summary>
    /// Shows the output settings dialog and copies its results back. It returns true only when the
    /// dialog is accepted and its convert action was requested. It returns false on cancel, when no
    /// preset is selected, or when no preset fits every queued file.
    /// </summary>
    private bool ShowOutputSettings(bool convertAction)
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset)
            return false;
        // Only presets that IsPresetCompatible accepts for the whole queue are offered, so the
        // dialog cannot select an output that some queued file cannot produce.
        var compatiblePresets = PresetCatalog.All.Where(IsPresetCompatible).ToList();
        if (compatiblePresets.Count == 0)
        {
            MessageBox.Show(this, T("No output preset is compatible with every file in the current queue."), T("Output settings"), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // If the current preset is not compatible, the dialog opens on the first compatible one
        // instead.
        if (!compatiblePresets.Contains(preset))
            preset = compatiblePresets[0];
        var dialog = new OutputSettingsDialog(
            compatiblePresets,
            preset,
            OutputFolderText.Text,
            SelectedContent(ResolutionCombo),
            SelectedContent(FrameRateCombo),
            SelectedContent(AudioBitrateCombo),
            (int)QualitySlider.Value,
            HardwareCheck.IsChecked == true,
            MetadataCheck.IsChecked == true,
            TracksCheck.IsChecked == true,
            ParseHdrHandling(SelectedContent(HdrCombo)),
            convertAction,
            _rateMode,
            _videoBitrateKbps,
            _targetSizeMb,
            _twoPass,
            _joinStrategy)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return false;

        // Unlike a custom preset, this dialog can also change the output folder and the join
        // strategy.
        SelectPreset(dialog.SelectedPreset.Id);
        OutputFolderText.Text = dialog.OutputFolder;
        SelectComboByContent(ResolutionCombo, dialog.Resolution, 0);
        SelectComboByContent(FrameRateCombo, dialog.FrameRate, 0);
        SelectComboByContent(AudioBitrateCombo, dialog.AudioBitrate, 2);
        QualitySlider.Value = dialog.Quality;
        HardwareCheck.IsChecked = dialog.UseHardwareAcceleration;
        MetadataCheck.IsChecked = dialog.PreserveMetadata;
        TracksCheck.IsChecked = dialog.PreserveAllTracks;
        SelectComboByContent(HdrCombo, dialog.HdrHandling.ToString(), 0);
        _rateMode = dialog.RateMode;
        _videoBitrateKbps = dialog.VideoBitrateKbps;
        _targetSizeMb = dialog.TargetSizeMb;
        _twoPass = dialog.TwoPass;
        _joinStrategy = dialog.JoinStrategy;
        _isDirty = true;
        _recoveryAutosave.Schedule();
        SaveSettings();
        return dialog.ConvertRequested;
    }

    /// <summary>
    /// Selects a preset by id, using the first catalog entry when the id is unknown. With
    /// applyDefaults it also loads the preset's defaults into the controls and rate fields.
    /// </summary>
    private void SelectPreset(string presetId, bool applyDefaults = false)
    {
        var preset = PresetCatalog.All.FirstOrDefault(x => x.Id == presetId) ?? PresetCatalog.All[0];
        PresetCombo.SelectedItem = preset;
        if (applyDefaults)
        {
            SelectComboByContent(ResolutionCombo, preset.DefaultResolution, 0);
            SelectComboByContent(FrameRateCombo, preset.DefaultFrameRate, 0);
            // Zero means the preset has no default, and the current slider value is kept.
            // Otherwise the value is clamped: a default of 40 becomes 36, and 10 becomes 14.
            if (preset.DefaultQuality > 0)
                QualitySlider.Value = Math.Clamp(preset.DefaultQuality, 14, 36);
            if (preset.DefaultAudioBitrate > 0)
                SelectComboByContent(AudioBitrateCombo, $"{preset.DefaultAudioBitrate} kbps", 2);
            _rateMode = preset.DefaultRateMode;
            // A default of 0 kbps is raised to 100, and a target size of 0 MB is raised to 1. This
            // keeps the fields in range even for presets that do not use these values.
            _videoBitrateKbps = Math.Clamp(preset.DefaultVideoBitrateKbps, 100, 200_000);
            _targetSizeMb = Math.Clamp(preset.DefaultTargetSizeMb, 1, 1_000_000);
            _twoPass = preset.DefaultTwoPass;
            // This only ever turns hardware acceleration on. A preset without a required hardware
            // encoder leaves the checkbox as it was.
            if (preset.RequiredHardwareEncoder is not null)
                HardwareCheck.IsChecked = true;
        }
    }

    private void JoinCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Change events raised before the window has finished initializing are ignored, so
        // UpdateModeUi does not run against a half-built window.
        if (!IsInitialized)
            return;
        UpdateModeUi();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = T("Add every supported media file in a folder"), Multiselect = false };
        // The returned task is discarded, so the handler returns at once while probing goes on in
        // the background.
        if (dialog.ShowDialog(this) == true)
            _ = AddPathsAsync(EnumerateMediaFilesSafe(dialog.FolderName));
    }

    /// <summary>
    /// Adds files to the queue. It filters the paths, probes up to three at a time, appends the
    /// results in input order and reports failures. Nothing is added while a conversion is running.
    /// </summary>
    private async Task AddPathsAsync(IEnumerable<string> inputPaths)
    {
        if (_isConverting)
            return;

        // The steps run in order: keep existing files, normalize to full paths, keep supported
        // extensions, then register each path in _knownPaths. Add returns false for a path that is
        // already known, which drops duplicates of queued files. Because a path is registered
        // before it is probed, a failed probe must remove it again later.
        var paths = inputPaths
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .Where(x => MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(x)))
            .Where(x => _knownPaths.Add(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count == 0)
        {
            OverallStatusText.Text = _mediaItems.Count == 0 ? T("No supported media files found") : T("No new supported media files found");
            return;
        }

        EmptyPanel.Visibility = Visibility.Collapsed;
        OverallStatusText.Text = T("Reading {0} file(s)…", paths.Count);
        DetailStatusText.Text = T("Inspecting streams and creating thumbnails.");
        var failures = new List<string>();
        var addedItems = new List<MediaItem>();
        using SemaphoreSlim semaphore = new(3);
        try
        {
            // The index is kept with each task so results can be put back into input order,
            // whatever order they finish in.
            var probes = paths.Select(async (path, index) =>
            {
                // Cancellation while waiting here throws before the try block is entered, so
                // Release is not called for a slot that was never taken. That exception reaches
                // the outer OperationCanceledException handler.
                await semaphore.WaitAsync(_lifetime.Token);
                try
                {
                    var item = await _probeService.ProbeAsync(path, _lifetime.Token);
                    return (index, item, error: (string?)null);
                }
                catch (Exception)
                {
                    // Any exception from the probe becomes a failure entry, cancellation during
                    // ProbeAsync included. Only cancellation while waiting for a slot ends the
                    // whole call.
                    return (index, item: (MediaItem?)null, error: T("{0}: This media file could not be read or is unsupported.", Path.GetFileName(path)));
                }
                finally
                {
                    semaphore.Release();
                }
            }).ToArray();
            foreach (var probe in (await Task.WhenAll(probes)).OrderBy(x => x.index))
            {
                if (probe.item is { } item)
                {
                    _mediaItems.Add(item);
                    addedItems.Add(item);
                }
                else
                {
                    // Removing the failed path from _knownPaths lets the user try adding that file
                    // again later.
                    _knownPaths.Remove(paths[probe.index]);
                    failures.Add(probe.error ?? T("{0}: This media file could not be read or is unsupported.", Path.GetFileName(paths[probe.index])));
                }
            }
            // For example, with 5 paths and 2 failures the status reads "Added 3; 2 could not be
            // read", and the detail line shows the first failure.
            OverallStatusText.Text = failures.Count == 0
                ? T("Added {0} file(s)", paths.Count)
                : T("Added {0}; {1} could not be read", paths.Count - failures.Count, failures.Count);
            DetailStatusText.Text = failures.Count == 0
                ? T("Choose an output preset, then convert.")
                : failures[0];
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The queue state is refreshed even after cancellation, so items added before the
            // cancel are still reflected.
            UpdateQueueState();
        }

        // This check runs after the try block, so on cancellation it may receive an empty
        // addedItems list.
        if (ShouldAutoOpenCutEditor(addedItems, paths.Count))
        {
            MediaList.SelectedItem = addedItems[0];
            MediaList.ScrollIntoView(addedItems[0]);
            OpenEditor(addedItems[0]);
        }
    }

    /// <summary>
    /// Starts a conversion of the whole queue. With an empty queue, or fewer than two files in join
    /// mode, it opens the add-video picker instead.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (_mediaItems.Count == 0)
        {
            AddVideo_Click(sender, e);
            return;
        }
        if (_isConverting)
            return;
        if (_joinMode && _mediaItems.Count < 2)
        {
            AddVideo_Click(sender, e);
            return;
        }

        var preset = PresetCombo.SelectedItem as ConversionPreset;
        if (preset is null)
            return;
        if (_joinMode && !IsJoinOutputPreset(preset))
        {
            MessageBox.Show(this, T("Choose a video output format such as MP4, MKV or MOV before joining."), T("Join videos"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!IsPresetCompatible(preset))
        {
            MessageBox.Show(this, T("The selected output is not compatible with every queued file. Choose one of the enabled output targets."), T("Output compatibility"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var outputFolder = OutputFolderText.Text.Trim();
        // The folder is created up front. If that fails, nothing starts and no state has been
        // changed yet.
        try { Directory.CreateDirectory(outputFolder); }
        catch (Exception) { MessageBox.Show(this, T("The selected output folder could not be created or opened."), T("Output folder"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var settings = CreateCurrentSettings(preset, outputFolder, _joinMode);
        SaveSettings();
        ResetOnlineFailureNotice();
        // The flags are set before the first await, so a second click, the preset dialogs and the
        // add-files path all see that a conversion is running.
        _isConverting = true;
        _isJoinConversion = settings.JoinFiles;
        _pauseAfterCurrent = false;
        ToggleEditing(false);
        // Linking to the window lifetime token means closing the window also cancels the running
        // conversion.
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OverallStatusText.Text = T(_joinMode ? "Joining {0} video(s)…" : "Cutting {0} video(s)…", _mediaItems.Count);
        DetailStatusText.Text = T("Preparing the first job.");
        try
        {
            if (settings.JoinFiles)
            {
                await PrepareOnlineInputsForJoinAsync(_mediaItems.ToList(), _conversionCancellation.Token);
                // The lossless check is made separately from the join and is used only to choose
                // the success message. With strategy Encode the message always says encoded
                // joining. With Auto and an incompatible input it shows the fallback reason.
                var lossless = FfmpegCommandBuilder.EvaluateLosslessJoin(_mediaItems.ToList(), settings);
                var result = await _conversionService.ConvertJoinedAsync(_mediaItems.ToList(), settings, _hardware, _conversionCancellation.Token);
                TryRecordHistory(ConversionHistoryService.Create(_mediaItems.ToList(), settings, result));
                OverallStatusText.Text = result.Success ? T("Joined {0} file(s)", _mediaItems.Count) : T("Join failed");
                DetailStatusText.Text = result.Success
                    ? (lossless.Compatible && settings.JoinStrategy != JoinStrategy.Encode
                        ? T("Created {0} with lossless stream copy.", System.IO.Path.GetFileName(result.OutputPath))
                        : settings.JoinStrategy == JoinStrategy.Auto
                            ? T("Created {0} with encoded fallback: {1}", System.IO.Path.GetFileName(result.OutputPath), lossless.Reason)
                            : T("Created {0} with encoded joining.", System.IO.Path.GetFileName(result.OutputPath)))
                    : result.Error ?? T("Open diagnostics for details.");
                // This return still runs the finally block, but it skips the online-failure retry
                // offer at the end of the method.
                return;
            }

            var outcomes = await ConvertQueuedItemsAsync(_mediaItems.ToList(), settings, false, _conversionCancellation.Token);
            var succeeded = outcomes.Count(x => x.Success);
            var failed = outcomes.Count - succeeded;
            OverallStatusText.Text = failed == 0 ? T("Completed {0} file(s)", succeeded) : T("Completed {0}; failed {1}", succeeded, failed);
            // When several items fail, only the first failure's error is shown. If that error is
            // null, a pointer to diagnostics is shown instead.
            DetailStatusText.Text = failed == 0 ? T("Every output was finalized successfully.") : outcomes.First(x => !x.Success).Error ?? T("Open diagnostics for details.");
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Conversion cancelled");
            var cleanup = _conversionService.LastCleanupResult;
            // A cancel during online preparation takes precedence. Otherwise the message depends
            // on whether the conversion service needed to remove a partial output and whether that
            // removal succeeded.
            DetailStatusText.Text = _cancelledDuringOnlinePreparation
                ? T("The online source download was stopped. No conversion was started for that item.")
                : cleanup?.WasRequired == true
                    ? (cleanup.Succeeded ? T("Partial output was removed safely.") : T("Could not remove the partial output: {0}", cleanup.Path ?? T("Unknown")))
                    : T("No partial output was created.");
        }
        catch (OnlineDownloadException ex)
        {
            OverallStatusText.Text = T("Online input download failed");
            DetailStatusText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            OverallStatusText.Text = T("Conversion stopped");
            DetailStatusText.Text = ex.Message;
        }
        finally
        {
            _isConverting = false;
            _isJoinConversion = false;
            _pauseAfterCurrent = false;
            // Cancelling a pending resume signal ends any WaitForQueueResumeAsync still waiting,
            // and the pause button is reset to its initial text and icon.
            _resumeQueueSignal?.TrySetCanceled();
            _resumeQueueSignal = null;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
            IconAssist.SetName(PauseQueueButton, "pause");
            _conversionCancellation?.Dispose();
            _conversionCancellation = null;
            // Controls are not re-enabled while the window is closing.
            if (!_isClosing)
                ToggleEditing(true);
        }
        if (!_isClosing)
            await OfferOnlineFailureRetryAsync();
    }


    /// <summary>
    /// Converts items one at a time and returns one result per item. An item fails on its own when
    /// its folder cannot be created or its online source cannot be prepared, and the loop moves on.
    /// Only cancellation ends the loop early.
    /// </summary>
    private async Task<IReadOnlyList<ConversionResult>> ConvertQueuedItemsAsync(
        IReadOnlyList<MediaItem> items,
        ConversionSettings queueSettings,
        bool isRetry,
        CancellationToken cancellationToken)
    {
        ResetOnlineFailureNotice();
        var results = new List<ConversionResult>();
        for (var index = 0; index < items.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[index];
            // An item with its own job options uses those options with the current join strategy.
            // Otherwise it uses the shared queue settings.
            var settings = item.JobOptions?.ToSettings(_joinStrategy) ?? queueSettings;
            try
            {
                Directory.CreateDirectory(settings.OutputDirectory);
            }
            catch (Exception ex)
            {
                // The full exception text becomes the diagnostic log, while the user-facing error
                // stays generic.
                var failed = new ConversionResult(item, false, null, T("The selected output folder could not be created or opened."), ex.ToString());
                item.SetLocalizedStatus("Failed");
                item.RecordJobResult(false, failed.Error, failed.DiagnosticLog, isRetry);
                results.Add(failed);
                // The pause point is checked only between items and never after the last one, so a
                // pause requested during the final item has no effect.
                if (index < items.Count - 1)
                    await WaitForQueueResumeAsync(cancellationToken);
                continue;
            }
            try
            {
                await _onlineSourcePreparationService.PrepareAsync(item, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only online sources are marked cancelled here. The exception is rethrown in
                // every case, so Convert_Click reports the cancellation.
                if (item.IsOnlineSource)
                {
                    _cancelledDuringOnlinePreparation = true;
                    item.SetLocalizedStatus("Cancelled");
                    item.Progress = 0;
                }
                throw;
            }
            catch (Exception ex)
            {
                var failed = RecordOnlinePreparationFailure(item, ex, isRetry);
                results.Add(failed);
                TryRecordHistory(ConversionHistoryService.Create(new[] { item }, settings, failed, isRetry));
                if (index < items.Count - 1)
                    await WaitForQueueResumeAsync(cancellationToken);
                continue;
            }
            var single = new[] { item };
            // The item is converted as a one-element batch. The batch may return several segment
            // results, which are combined into one result for the item, while history records each
            // segment separately.
            var itemResults = await _conversionService.ConvertBatchAsync(single, settings, _hardware, cancellationToken);
            var aggregate = ConversionService.AggregateSegmentResults(item, settings.OutputDirectory, itemResults);
            item.RecordJobResult(aggregate.Success, aggregate.Error, aggregate.DiagnosticLog, isRetry);
            foreach (var result in itemResults)
                TryRecordHistory(ConversionHistoryService.Create(single, settings, result, isRetry));
            results.Add(aggregate);
            if (index < items.Count - 1)
                await WaitForQueueResumeAsync(cancellationToken);
        }
        return results;
    }

    /// <summary>
    /// Waits only when a pause was requested. Resuming completes the signal, and cancellation
    /// cancels it.
    /// </summary>
    private async Task WaitForQueueResumeAsync(CancellationToken cancellationToken)
    {
        if (!_pauseAfterCurrent)
            return;
        // Continuations run asynchronously, so completing the signal from the pause button does
        // not run the next conversion step inside the click handler.
        _resumeQueueSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellationToken.Register(() => _resumeQueueSignal.TrySetCanceled(cancellationToken));
        DetailStatusText.Text = T("Queue paused. Select Resume queue to continue.");
        await _resumeQueueSignal.Task;
        // This covers a resume and a cancellation that arrive together. Cancellation wins, and the
        // loop does not start another item.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Toggles pause-after-current. It has no effect during a join, which is a single job with no
    /// point between items.
    /// </summary>
    private void PauseQueue_Click(object sender, RoutedEventArgs e)
    {
        if (!_isConverting || _isJoinConversion)
            return;
        if (_pauseAfterCurrent)
        {
            _pauseAfterCurrent = false;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
            IconAssist.SetName(PauseQueueButton, "pause");
            // If the loop is not yet waiting, the signal is null, and clearing the flag is enough
            // to let it go on.
            _resumeQueueSignal?.TrySetResult(true);
            DetailStatusText.Text = T("Queue resumed.");
        }
        else
        {
            _pauseAfterCurrent = true;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Resume queue");
            IconAssist.SetName(PauseQueueButton, "play");
            DetailStatusText.Text = T("The queue will pause safely after the current file finishes.");
        }
    }
    /// <summary>
    /// Takes a snapshot of the window's controls and rate fields. Later UI changes do not affect
    /// settings that were already created.
    /// </summary>
    private ConversionSettings CreateCurrentSettings(ConversionPreset preset, string outputDirectory, bool joinFiles)
    {
        return new ConversionSettings
        {
            Preset = preset,
            OutputDirectory = outputDirectory,
            Resolution = SelectedContent(ResolutionCombo),
            FrameRate = SelectedContent(FrameRateCombo),
            AudioBitrate = ParseBitrate(SelectedContent(AudioBitrateCombo), preset.DefaultAudioBitrate),
            Quality = (int)QualitySlider.Value,
            UseHardwareAcceleration = HardwareCheck.IsChecked == true,
            PreferredHardwareEncoder = "Auto",
            PreserveMetadata = MetadataCheck.IsChecked == true,
            PreserveAllTracks = TracksCheck.IsChecked == true,
            HdrHandling = ParseHdrHandling(SelectedContent(HdrCombo)),
            RateMode = _rateMode,
            VideoBitrateKbps = _videoBitrateKbps,
            TargetSizeMb = _targetSizeMb,
            TwoPass = _twoPass,
            JoinFiles = joinFiles,
            JoinStrategy = _joinStrategy
        };
    }

    private async void PreviewSample_Click(object sender, RoutedEventArgs e)
    {
        if (_mediaItems.Count == 0 || _isConverting || PresetCombo.SelectedItem is not ConversionPreset preset)
            return;

        // A joined sample is requested only in join mode, with at least two files, and when the
        // preset supports joining.
        var canJoin = _joinMode && _mediaItems.Count > 1 && preset.CanJoin;
        var item = _mediaItems[0];
        // In join mode the first item's source is prepared before the sample. Any failure ends the
        // handler with a status message and leaves editing as it was.
        if (_joinMode && _mediaItems.Count > 0)
        {
            try
            {
                await _onlineSourcePreparationService.PrepareAsync(item, _lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                DetailStatusText.Text = T("Source preparation was cancelled.");
                return;
            }
            catch (OnlineDownloadException ex)
            {
                OverallStatusText.Text = T("Online input download failed");
                DetailStatusText.Text = ex.Message;
                return;
            }
            catch (Exception ex)
            {
                OverallStatusText.Text = T("Source preparation failed");
                DetailStatusText.Text = ex.Message;
                return;
            }
        }

        // The temp folder is passed only as the base output directory. CreateSampleSettings then
        // derives the actual sample settings from that snapshot.
        var sampleSettings = CreateCurrentSettings(preset, Path.GetTempPath(), canJoin);
        sampleSettings = FfmpegCommandBuilder.CreateSampleSettings(sampleSettings);
        using var sampleCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        DownloadProgressWindow? progressWindow = null;
        // The progress window appears only when the item has a prepared local source. It shares
        // the sample's cancellation source.
        if (_mediaItems.Count > 0 && item.HasPreparedLocalSource)
        {
            progressWindow = new DownloadProgressWindow(T("Preparing ten-second sample"), sampleCancellation) { Owner = this };
            progressWindow.Show();
            item.StartLocalPreparation();
            progressWindow.Update(T("Encoding a ten-second sample…"), null, null, null, false, false);
        }
        // Progress<T> posts its callbacks to the UI thread that created it. The window expects a
        // fraction, so 45 percent becomes 0.45.
        var progress = new Progress<ConversionProgress>(value =>
        {
            item.ApplyConversionProgress(value.Percent, value.Speed, value.Eta);
            progressWindow?.Update(T("Encoding a ten-second sample…"), value.Percent / 100.0, value.Speed, value.Eta);
        });

        ToggleEditing(false);
        // The sample directory is disposed in the finally block, so the encoded sample is removed
        // after the preview closes or fails.
        var sampleDirectory = new FreeVideoConverter.Services.TemporaryMediaDirectory("Samples");
        try
        {
            var sample = await _conversionService.CreatePreviewAsync(
                _mediaItems,
                sampleSettings,
                _hardware,
                sampleDirectory.Path,
                progress,
                sampleCancellation.Token);
            XamlMediaPlayer.VideoPlayerDialog dialog = new(sample, item.VideoStream?.Codec, T("Sample preview")) { Owner = this };
            dialog.ShowDialog();
            if (_mediaItems.Count > 0)
                item.ClearPreparedLocalPath(true);
        }
        catch (OperationCanceledException)
        {
            DetailStatusText.Text = T("Sample preview was cancelled.");
        }
        catch (Exception ex)
        {
            DetailStatusText.Text = T("Could not encode the sample: {0}", ex.Message);
        }
        finally
        {
            sampleDirectory.Dispose();
            progressWindow?.Close();
            ToggleEditing(true);
        }
    }

    internal static void TryDeleteSampleDirectory(string path)
    {
        try
        {
            // Deletes only a directory strictly inside the Samples cache folder that exists and is
            // not a reparse point.
            var samplesFullPath = Path.GetFullPath(AppDataPaths.UnderProduct("Cache", "Samples"));
            // Adding the separator excludes the Samples folder itself and sibling paths that share
            // its prefix, such as a folder named Samples2.
            var requiredPrefix = samplesFullPath + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase) && Directory.Exists(fullPath) && (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(fullPath, true);
        }
        catch
        {
            // Sample cleanup must not make a successful preview look failed.
        }
    }

    /// <summary>
    /// The progress event may be raised off the UI thread, so the update is marshalled with a
    /// blocking Dispatcher.Invoke.
    /// </summary>
    private void ConversionService_ProgressChanged(object? sender, ConversionProgress e)
    {
        Dispatcher.Invoke(() =>
        {
            // The position is 1-based, and an item not found in the queue shows as 0. For example,
            // the second of five items at 42.6 percent shows "… 2 of 5 — 43%".
            var current = _mediaItems.IndexOf(e.Item) + 1;
            OverallStatusText.Text = $"{T(e.Message)} {current} {T("of")} {_mediaItems.Count} — {e.Percent:0}%";
            // Empty speed and missing ETA are dropped, so the detail line joins only the parts
            // that exist with " · ".
            DetailStatusText.Text = string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(e.Speed) ? null : e.Speed,
                e.Eta is null ? null : T("ETA {0}", FormatEta(e.Eta.Value)),
                e.Item.FileName
            }.Where(x => x is not null));
        });
    }
}
