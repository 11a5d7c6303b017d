/*
 * Loads and saves queue projects, keeps the crash-recovery file, and brings media into the queue
 * from local files, DVD/Blu-ray folders and online links. It also handles the output-target,
 * format-page and preset-browser buttons. Loading prepares every saved item first and only then
 * swaps it into `_mediaItems` and `_knownPaths`, while `_isLoadingProject` and the suspended
 * autosave keep `SaveRecovery` from capturing a half-built queue. Disc-title items hold prepared
 * resources, so any item that is rejected, duplicated, removed or replaced goes back through
 * `_discTitleAdapter.ReleaseAsync`. Imports share cancellation fields, and those fields also block
 * other imports from starting while one runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FreeVideoConverter.Diagnostics;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false only when the user declines to replace the current project. It throws
    /// InvalidDataException when a non-empty project yields no usable item, before the current
    /// queue has been touched.
    /// </summary>
    private async Task<bool> LoadProjectAsync(VideoProject project, string? projectPath = null, bool markDirty = false, bool confirmReplace = true)
    {
        var preparedItems = new List<MediaItem>();
        // Duplicates are detected by SourceIdentity, ignoring case. The first item wins and any
        // later copy is released.
        var preparedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts both local files that no longer exist and items whose restore threw, so the
        // status text can report them together.
        int missing = 0;
        foreach (var saved in project.Items)
        {
            MediaItem? item = null;
            try
            {
                if (saved.OnlineSource is not null)
                {
                    // A null result is turned into an exception so the catch below counts it as
                    // missing, like any other failure.
                    item = ProjectService.RestoreOnlineItem(saved) ?? throw new InvalidDataException("The online input could not be restored.");
                }
                else if (saved.DiscTitle is not null)
                {
                    var queueItem = ProjectService.RestoreDiscTitle(saved.DiscTitle);
                    // The disc title is prepared again from its saved description. Single throws
                    // unless exactly one item comes back, and that throw is counted as missing.
                    var items = await _discTitleAdapter.CreateMediaItemsAsync(
                        new[] { queueItem }, cancellationToken: _lifetime.Token);
                    item = items.Single();
                }
                else
                {
                    // Absent files are skipped before probing. The continue also skips ApplyItem,
                    // since there is nothing to apply to.
                    if (!File.Exists(saved.FilePath)) { missing++; continue; }
                    item = await _probeService.ProbeAsync(saved.FilePath, _lifetime.Token);
                }
                // Online items come back complete from RestoreOnlineItem. Only probed files and
                // disc titles get the saved edits applied here.
                if (saved.OnlineSource is null) ProjectService.ApplyItem(item, saved);
                if (preparedPaths.Add(item.SourceIdentity)) preparedItems.Add(item);
                else await _discTitleAdapter.ReleaseAsync(item);
            }
            catch
            {
                // Item is non-null when a step after creation threw, such as ApplyItem, so its
                // prepared resources are released before the item is counted as missing.
                if (item is not null) await _discTitleAdapter.ReleaseAsync(item);
                missing++;
            }
        }
        // A project with zero items passes this check and simply empties the queue. For example, 3
        // saved items with all 3 failing throws here instead.
        if (project.Items.Count > 0 && preparedItems.Count == 0)
            throw new InvalidDataException("No readable project media remains.");

        // The prompt comes after preparation, so declining has to release everything just
        // prepared. The current queue stays as it was.
        if (confirmReplace && !ConfirmDiscardOrSaveCurrentProject())
        {
            ReleasePreparedDiscTitles(preparedItems);
            return false;
        }

        // While this flag is set, SaveRecovery returns at once. Suspending the autosave stops a
        // save from firing between the Clear calls and the refill.
        _isLoadingProject = true;
        _recoveryAutosave.Suspended = true;
        try
        {
            // The outgoing items' disc resources are released before the list is cleared, because
            // nothing would reference them afterwards.
            ReleasePreparedDiscTitles(_mediaItems);
            _mediaItems.Clear();
            _knownPaths.Clear();
            foreach (var item in preparedItems) _mediaItems.Add(item);
            foreach (var path in preparedPaths) _knownPaths.Add(path);
            // Thumbnail loads are started without awaiting, so the project appears before the
            // images arrive.
            foreach (var item in preparedItems.Where(item => item.IsOnlineSource))
                LoadOnlineThumbnailAsync(item);
            ApplyProjectOptions(project.Options);
            _currentProjectPath = projectPath;
            _isDirty = markDirty;
            OverallStatusText.Text = T("Loaded {0} project item(s)", _mediaItems.Count);
            DetailStatusText.Text = missing == 0 ? T("Project restored") :
                T("{0} missing or unreadable item(s) were skipped", missing);
        }
        finally
        {
            // Runs even if applying options throws, so the flags never stay stuck. A fresh
            // autosave is scheduled after the state settles.
            _isLoadingProject = false;
            _recoveryAutosave.Suspended = false;
            UpdateQueueState();
            _recoveryAutosave.Schedule();
        }
        return true;
    }

    /// <summary>
    /// Builds the saveable form of the current queue and settings. ApplyProjectOptions reads these
    /// fields back. With no preset selected, "mp4-h264" is stored, and the mode is stored as the
    /// text "join" or "cut".
    /// </summary>
    private VideoProject CaptureProject() => new()
    {
        Items = _mediaItems.Select(item => {
            // The bool result is ignored. When no preparation info exists, info stays null and the
            // item is captured without a disc source.
            _discTitleAdapter.TryGetPreparationInfo(item, out var info);
            return ProjectService.CaptureItem(item, info?.Source);
        }).ToList(),
        Options = new VideoProjectOptions
        {
            PresetId = (PresetCombo.SelectedItem as ConversionPreset)?.Id ?? "mp4-h264",
            OutputDirectory = OutputFolderText.Text.Trim(),
            Resolution = SelectedContent(ResolutionCombo),
            FrameRate = SelectedContent(FrameRateCombo),
            AudioBitrate = SelectedContent(AudioBitrateCombo),
            Quality = (int)QualitySlider.Value,
            UseHardware = HardwareCheck.IsChecked == true,
            PreserveMetadata = MetadataCheck.IsChecked == true,
            PreserveAllTracks = TracksCheck.IsChecked == true,
            HdrHandling = SelectedContent(HdrCombo),
            RateMode = _rateMode.ToString(), VideoBitrateKbps = _videoBitrateKbps,
            TargetSizeMb = _targetSizeMb, TwoPass = _twoPass,
            JoinFiles = JoinCheck.IsChecked == true,
            JoinStrategy = _joinStrategy.ToString(),
            Mode = _joinMode ? "join" : "cut"
        }
    };

    /// <summary>
    /// Every value is brought back into range, or falls back to a default, before it reaches the
    /// controls. For example, a saved Quality of 40 becomes 36, and a bitrate of 50 kbps becomes
    /// 100.
    /// </summary>
    private void ApplyProjectOptions(VideoProjectOptions options)
    {
        SelectPreset(options.PresetId, applyDefaults: false);
        OutputFolderText.Text = options.OutputDirectory;
        // The last argument is the fallback index, used when the saved text matches no entry.
        // Audio bitrate falls back to index 2 and the others to index 0.
        SelectComboByContent(ResolutionCombo, options.Resolution, 0);
        SelectComboByContent(FrameRateCombo, options.FrameRate, 0);
        SelectComboByContent(AudioBitrateCombo, options.AudioBitrate, 2);
        QualitySlider.Value = Math.Clamp(options.Quality, 14, 36);
        HardwareCheck.IsChecked = options.UseHardware;
        MetadataCheck.IsChecked = options.PreserveMetadata;
        TracksCheck.IsChecked = options.PreserveAllTracks;
        SelectComboByContent(HdrCombo, options.HdrHandling, 0);
        // Unparseable or empty text falls back to Quality mode rather than failing the load.
        _rateMode = Enum.TryParse<EncodingRateMode>(options.RateMode, out var mode) ? mode : EncodingRateMode.Quality;
        _videoBitrateKbps = Math.Clamp(options.VideoBitrateKbps, 100, 200000);
        _targetSizeMb = Math.Clamp(options.TargetSizeMb, 1, 1000000);
        _twoPass = options.TwoPass;
        _joinStrategy = Enum.TryParse<JoinStrategy>(options.JoinStrategy, out var strategy)
            ? strategy : JoinStrategy.Encode;
        // A non-blank Mode wins: only "join", in any case, selects join mode, so "cut" or any
        // other text gives cut mode. Only a blank Mode lets the JoinFiles flag decide.
        _joinMode = string.IsNullOrWhiteSpace(options.Mode)
            ? options.JoinFiles
            : string.Equals(options.Mode, "join", StringComparison.OrdinalIgnoreCase);
        // Runs after every field is assigned, so the join UI and the mode UI see the final values.
        SyncJoinState();
        UpdateModeUi();
    }

    private void SaveRecovery()
    {
        // Skipped before the window has loaded, during a project load, and in diagnostic mode.
        if (!IsLoaded || _isLoadingProject || App.IsDiagnosticMode) return;
        try
        {
            // With no unsaved changes or an empty queue, there is nothing to recover, so any stale
            // recovery file is deleted instead of written.
            if (!_isDirty || _mediaItems.Count == 0)
            {
                if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath);
                return;
            }
            // Any failure to write or delete the file is swallowed, so autosave never interrupts
            // the user.
            ProjectService.Save(ProjectService.RecoveryPath, CaptureProject());
        }
        catch { }
    }

    /// <summary>
    /// Each button passes its own filter. The display names are localized in AddFilesWithFilter,
    /// and the patterns stay as given.
    /// </summary>
    private void AddVideo_Click(object sender, RoutedEventArgs e) =>
        AddFilesWithFilter("Add video files", "Video files|*.mp4;*.m4v;*.mkv;*.avi;*.mov;*.wmv;*.webm;*.mpg;*.mpeg;*.m2ts;*.mts;*.ts;*.vob;*.flv;*.3gp|All files|*.*");
    private void AddAudio_Click(object sender, RoutedEventArgs e) =>
        AddFilesWithFilter("Add audio files", "Audio files|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.ac3|All files|*.*");
    private void AddPhoto_Click(object sender, RoutedEventArgs e) =>
        AddFilesWithFilter("Add photos", "Image files|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff;*.gif|All files|*.*");

    /// <summary>
    /// Flow: pick a folder, scan it with progress, let the user pick titles, prepare them, then add
    /// those not already queued. It returns early if a conversion, an online import or another disc
    /// import is running.
    /// </summary>
    private async void AddDvd_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || _onlineDownloadCancellation is not null ||
            _discImportCancellation is not null) return;
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose a VIDEO_TS or BDMV folder")
        };
        if (dialog.ShowDialog(this) != true) return;

        // Linked to the window lifetime, so closing the window cancels the import. The using
        // disposes it when the method ends.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Published so other code can await the end of the import. RunContinuationsAsynchronously
        // keeps those waiters from running inline inside the finally block below.
        var importCompletion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _discImportCompletion = importCompletion;
        _discImportCancellation = cancellation;
        // Holds the prepared items that the queue does not own yet. The finally block releases
        // whatever is still listed here after a cancel or error.
        IReadOnlyList<MediaItem> unownedPreparedItems = [];
        ToggleEditing(false);
        OverallStatusText.Text = T("Reading disc structure");
        DetailStatusText.Text = T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.");
        try
        {
            // Progress<T> is created on the UI thread, so its callbacks run there and can set the
            // status text directly.
            var scanProgress = new Progress<DiscSourceProgress>(value =>
            {
                OverallStatusText.Text = $"{T("Reading disc structure")} — {value.Percent:0}%";
                DetailStatusText.Text = string.IsNullOrWhiteSpace(value.CurrentFile)
                    ? T(value.Stage) : T(value.Stage) + " — " + Path.GetFileName(value.CurrentFile);
            });
            var source = await _discSourceImportService.ScanAsync(dialog.FolderName, cancellationToken: cancellation.Token, progress: scanProgress);
            var picker = new DiscTitlePickerDialog(source) { Owner = this };
            if (picker.ShowDialog() != true)
            {
                OverallStatusText.Text = T("Ready");
                DetailStatusText.Text = T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.");
                return;
            }
            var prepareProgress = new Progress<DiscTitlePreparationProgress>(value =>
            {
                OverallStatusText.Text = $"{T(value.Stage)} — {value.Percent:0}%";
                DetailStatusText.Text = string.IsNullOrWhiteSpace(value.CurrentFile)
                    ? T("Select titles to add") : Path.GetFileName(value.CurrentFile);
            });
            unownedPreparedItems = await _discTitleAdapter.CreateMediaItemsAsync(
                picker.SelectedQueueItems, prepareProgress, cancellation.Token);
            int added = 0;
            // The method variable points at this mutable list, so removing each item just before
            // it is handed off means the finally block releases only the ones never reached.
            var unhandledItems = unownedPreparedItems.ToList();
            unownedPreparedItems = unhandledItems;
            foreach (var item in unhandledItems.ToArray())
            {
                // A cancel in mid-loop leaves the remaining items in the list, and the finally
                // block releases them.
                cancellation.Token.ThrowIfCancellationRequested();
                unhandledItems.Remove(item);
                // Add returns false for a source already queued. That prepared copy is released
                // instead of being added twice.
                if (_knownPaths.Add(item.SourceIdentity)) { _mediaItems.Add(item); added++; }
                else await _discTitleAdapter.ReleaseAsync(item);
            }
            // Everything has been added or released, so the finally block has nothing left to
            // release.
            unownedPreparedItems = [];
            OverallStatusText.Text = T("Added {0} file(s)", added);
            DetailStatusText.Text = T("Choose an output preset, then convert.");
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Cancelled");
            DetailStatusText.Text = T("No disc titles were added.");
        }
        catch (DiscSourceException discException)
        {
            // A protected source gets a fixed explanation. Other disc error codes show the
            // exception message passed through T.
            var message = discException.Code == DiscSourceErrorCode.ProtectedSource
                ? T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.") + " " +
                  T("This importer does not decrypt or bypass CSS, AACS, BD+, or other access controls.")
                : T(discException.Message);
            OverallStatusText.Text = T("Disc titles");
            DetailStatusText.Text = message;
            MessageBox.Show(this, message, T("Disc titles"), MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception)
        {
            // Unexpected errors show a generic message, and the exception detail is not displayed.
            var message = T("The disc structure could not be read or prepared. Check that it is complete, unencrypted, and still available.");
            OverallStatusText.Text = T("Disc titles");
            DetailStatusText.Text = message;
            MessageBox.Show(this, message, T("Disc titles"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            foreach (var item in unownedPreparedItems)
                await _discTitleAdapter.ReleaseAsync(item);
            // Fields are cleared only if they still refer to this import, so a newer operation's
            // values are never wiped.
            if (ReferenceEquals(_discImportCancellation, cancellation)) _discImportCancellation = null;
            // Editing is not turned back on while the window is closing.
            if (!_isClosing) ToggleEditing(true);
            UpdateQueueState();
            // Waiters are signalled before the shared field is cleared.
            importCompletion.TrySetResult(true);
            if (ReferenceEquals(_discImportCompletion, importCompletion)) _discImportCompletion = null;
        }
    }

    private async void AddUrl_Click(object sender, RoutedEventArgs e) =>
        await AddOnlineUrlAsync();

    /// <summary>
    /// Stored in `_onlineDownloadCancellation`, the token source makes this method and AddDvd_Click
    /// refuse to start while a lookup runs. initialUrl only pre-fills the dialog.
    /// </summary>
    private async Task AddOnlineUrlAsync(string? initialUrl = null)
    {
        if (_isClosing || _isConverting || _onlineDownloadCancellation is not null) return;
        var dialog = new OnlineUrlDialog { Owner = this };
        if (initialUrl is not null) dialog.UrlText.Text = initialUrl;
        if (dialog.ShowDialog() != true) return;

        ResetOnlineFailureNotice();
        // Linked to the window lifetime, so closing cancels the lookup.
        _onlineDownloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        ToggleEditing(false);
        OverallStatusText.Text = T("Adding online inputs…");
        DetailStatusText.Text = T("Reading source information. No video is downloaded at this step.");
        try
        {
            var sourceProgress = new Progress<(int Completed, int Total)>(value =>
            {
                // The closing checks keep progress and error handling from writing to the UI while
                // the window shuts down.
                if (!_isClosing)
                    DetailStatusText.Text = T("Reading source information. No video is downloaded at this step.") +
                        $" ({value.Completed}/{value.Total})";
            });
            var sources = await dialog.BuildSourcesAsync(_onlineDownloadCancellation.Token, sourceProgress);
            await AddOnlineSourcesAsync(sources, _onlineDownloadCancellation.Token);
            // A non-fatal warning from building the sources replaces the detail status once the
            // add has finished.
            if (!string.IsNullOrWhiteSpace(dialog.SourceBuildWarning))
                DetailStatusText.Text = dialog.SourceBuildWarning;
        }
        catch (OperationCanceledException)
        {
            if (!_isClosing) OverallStatusText.Text = T("Adding links cancelled");
        }
        catch (Exception exception)
        {
            if (!_isClosing)
            {
                OverallStatusText.Text = T("Could not add the online input");
                DetailStatusText.Text = exception.Message;
                // The URL is kept for any failure type. The diagnostic log and the failure buttons
                // appear only for OnlineDownloadException.
                _lastFailedOnlineLookupUrl = dialog.MediaUrl;
                if (exception is OnlineDownloadException onlineException)
                {
                    _lastOnlineDiagnosticLog = onlineException.DiagnosticLog;
                    _lastOnlineDiagnosticError = onlineException.Message;
                    OnlineImportLogButton.Visibility = Visibility.Visible;
                    OnlineFailureActions.Visibility = Visibility.Visible;
                }
                MessageBox.Show(this, exception.Message, T("Online video"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Disposed and cleared whatever the outcome, which lets later imports start again.
            _onlineDownloadCancellation?.Dispose();
            _onlineDownloadCancellation = null;
            if (!_isClosing)
            {
                ToggleEditing(true);
                UpdateQueueState();
            }
        }
    }

    /// <summary>
    /// Reports the result of the online service's last temporary-file cleanup. A missing result
    /// counts as success. Yes retries the cleanup once and No opens the parent folder.
    /// </summary>
    private async Task ReportOnlineCleanupAsync()
    {
        var cleanup = _onlineMediaService.LastCleanupResult;
        if (cleanup is null || cleanup.Succeeded)
        {
            DetailStatusText.Text = T("The incomplete temporary download was removed safely.");
            return;
        }
        DetailStatusText.Text = T("Temporary download files remain at {0}.", cleanup.Path);
        var result = MessageBox.Show(this,
            T("Some temporary download files could not be removed because another program is using them.\n\nLocation: {0}\n\nYes: retry cleanup now\nNo: open the containing folder", cleanup.Path),
            T("Cleanup needs attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            var retry = await _onlineMediaService.RetryCleanupAsync(cleanup.Path);
            DetailStatusText.Text = retry.Succeeded
                ? T("The incomplete temporary download was removed safely.")
                : T("Cleanup is still pending. The application will retry it at the next start: {0}", retry.Path);
        }
        else if (result == MessageBoxResult.No)
        {
            // GetParent returns null for a root path, and a folder that has vanished is not
            // opened.
            var directory = Directory.GetParent(cleanup.Path)?.FullName;
            if (directory is not null && Directory.Exists(directory))
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
    }

    private void AddFilesWithFilter(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = T(title), Multiselect = true, CheckFileExists = true, Filter = LocalizeFilter(filter) };
        // The add is started without awaiting, so the dialog handler returns at once.
        if (dialog.ShowDialog(this) == true) _ = AddPathsAsync(dialog.FileNames);
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = T("Add media files"), Multiselect = true, CheckFileExists = true,
            Filter = LocalizeFilter("Media files|*.mp4;*.m4v;*.mkv;*.avi;*.mov;*.wmv;*.webm;*.mpg;*.mpeg;*.m2ts;*.mts;*.ts;*.vob;*.flv;*.3gp;*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.ac3;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff;*.gif|All files|*.*") };
        if (dialog.ShowDialog(this) == true) _ = AddPathsAsync(dialog.FileNames);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void EditSelected_Click(object sender, RoutedEventArgs e)
    {
        if (MediaList.SelectedItem is MediaItem item) OpenEditor(item);
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // The item comes from the clicked button's Tag. Removal is refused while converting.
        if (_isConverting || sender is not Button { Tag: MediaItem item }) return;
        ReleasePreparedDiscTitles(new[] { item });
        // Freeing the identity lets the same source be added again later.
        _knownPaths.Remove(item.SourceIdentity);
        _mediaItems.Remove(item);
        UpdateQueueState();
    }

    /// <summary>
    /// Works on a copy of the sequence and waits for each release in turn before returning, so the
    /// callers can clear or change the collection right afterwards.
    /// </summary>
    private void ReleasePreparedDiscTitles(IEnumerable<MediaItem> items)
    {
        foreach (var item in items.ToArray())
            _discTitleAdapter.ReleaseAsync(item).GetAwaiter().GetResult();
    }

    private void OutputTarget_Click(object sender, RoutedEventArgs e)
    {
        // Ignores disabled targets and targets without a preset id.
        if (sender is not Button { Tag: OutputTargetViewModel { IsEnabled: true } target } ||
            target.PresetId is not { } presetId)
            return;

        // Disc presets open an authoring dialog rather than converting. An empty queue opens the
        // file picker instead.
        if (presetId == "disc-dvd")
        {
            if (_isConverting) return;
            if (_mediaItems.Count == 0) { AddFiles_Click(sender, e); return; }
            var dialog = new DiscAuthoringDialog(_mediaItems.ToList(), OutputFolderText.Text.Trim())
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true && dialog.Result is { } result)
            {
                // The ISO path is preferred over the folder, and every queued item gets that same
                // output path.
                var output = result.IsoPath ?? result.DvdFolder;
                foreach (var item in _mediaItems)
                {
                    item.OutputPath = output;
                }
                OverallStatusText.Text = T("DVD creation completed");
                DetailStatusText.Text = output ?? OutputFolderText.Text;
                UpdateQueueState();
            }
            return;
        }

        if (presetId == "disc-bluray")
        {
            if (_isConverting) return;
            if (_mediaItems.Count == 0) { AddFiles_Click(sender, e); return; }
            var dialog = new BluRayAuthoringDialog(_mediaItems.ToList(), OutputFolderText.Text.Trim()) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is { } result)
            {
                var output = result.IsoPath ?? result.BluRayFolder;
                foreach (var item in _mediaItems) item.OutputPath = output;
                OverallStatusText.Text = T("Blu-ray creation completed");
                DetailStatusText.Text = output ?? OutputFolderText.Text;
                UpdateQueueState();
            }
            return;
        }

        // A normal target applies the preset with its defaults, and conversion starts only if the
        // settings dialog confirms it.
        SelectPreset(presetId, applyDefaults: true);
        if (ShowOutputSettings(convertAction: true)) Convert_Click(sender, e);
    }

    private void PreviousFormatPage_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the first page.
        _formatPage = Math.Max(0, _formatPage - 1);
        UpdateFormatPage();
    }

    private void NextFormatPage_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the last page.
        _formatPage = Math.Min(OutputPages.Count - 1, _formatPage + 1);
        UpdateFormatPage();
    }

    private void OutputSettings_Click(object sender, RoutedEventArgs e)
    {
        if (ShowOutputSettings(convertAction: false)) Convert_Click(sender, e);
    }

    /// <summary>
    /// Opens the preset browser seeded with the current settings, with joining turned off, then
    /// copies the chosen descriptor's settings onto the controls and fields.
    /// </summary>
    private void BrowsePresets_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || PresetCombo.SelectedItem is not ConversionPreset basePreset) return;
        var current = CreateCurrentSettings(
            basePreset, OutputFolderText.Text.Trim(), joinFiles: false);
        var browser = new PresetBrowserDialog(_hardware, current, _presetCatalogService,
            null, IsPresetCompatible)
        {
            Owner = this
        };
        if (browser.ShowDialog() != true || browser.SelectedDescriptor is not { } descriptor)
            return;

        var settings = descriptor.CreateSettings(OutputFolderText.Text.Trim(), _joinStrategy);
        SelectPreset(settings.Preset.Id, applyDefaults: false);
        SelectComboByContent(ResolutionCombo, settings.Resolution, 0);
        SelectComboByContent(FrameRateCombo, settings.FrameRate, 0);
        // A bitrate of zero or less leaves the combo unchanged. Otherwise the text, such as "192
        // kbps", is matched with index 2 as the fallback.
        if (settings.AudioBitrate > 0)
            SelectComboByContent(AudioBitrateCombo, $"{settings.AudioBitrate} kbps", 2);
        QualitySlider.Value = Math.Clamp(settings.Quality, 14, 36);
        _rateMode = settings.RateMode;
        _videoBitrateKbps = settings.VideoBitrateKbps;
        _targetSizeMb = settings.TargetSizeMb;
        _twoPass = settings.TwoPass;
        // Only custom profiles carry the hardware, metadata, track and HDR choices. A built-in
        // preset that needs a hardware encoder just turns hardware on.
        if (descriptor.CustomProfile is not null)
        {
            HardwareCheck.IsChecked = settings.UseHardwareAcceleration;
            MetadataCheck.IsChecked = settings.PreserveMetadata;
            TracksCheck.IsChecked = settings.PreserveAllTracks;
            SelectComboByContent(HdrCombo, settings.HdrHandling.ToString(), 0);
        }
        else if (settings.Preset.RequiredHardwareEncoder is not null)
        {
            HardwareCheck.IsChecked = true;
        }
        DetailStatusText.Text = T("Selected preset: {0}", descriptor.Name);
        // Marks the change as unsaved and persists it both to recovery and to the settings.
        _isDirty = true;
        _recoveryAutosave.Schedule();
        SaveSettings();
    }
}
