/*
 * Keeps the main window's controls in step with the queue, the cut or join mode and whether a
 * conversion is running. UpdateQueueState is the central refresh. It adjusts the status text and
 * swaps in the first compatible preset when the chosen one no longer fits the queued media. It
 * then calls SyncJoinState, UpdateModeUi and UpdateFormatPage, which rebuilds the visible page of
 * output tiles from GetTargetAvailability. ToggleEditing locks or unlocks controls around a run,
 * and SaveSettings copies control state into the persisted settings. The static helpers walk
 * folders for media files, read and select combo items by Tag or Content, parse stored strings and
 * route text through the localization service.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds _outputTargets from the entries of OutputPages at index _formatPage, and does
    /// nothing until the window reports IsInitialized.
    /// </summary>
    private void UpdateFormatPage()
    {
        if (!IsInitialized)
            return;

        _outputTargets.Clear();
        foreach (var definition in OutputPages[_formatPage])
        {
            var (available, reason) = GetTargetAvailability(definition);

            // The six listed general presets keep their own Label and the YouTube preset gets a
            // fixed name. Every other preset shows "to <badge>" with line breaks flattened to
            // spaces, so a badge "A\nB" becomes "to A B".
            var label = definition.PresetId switch
            {
                "mp4-h264" or "mp4-hevc" or "mkv-h264" or "mov-h264" or "webm-vp9" or "mp4-av1" => definition.Label,
                "youtube-ready" => "YouTube",
                _ => LocalizationService.Current.Text("to {0}", definition.Badge.Replace("\n", " "))
            };

            string badgeBrush;
            // Available tiles use the definition's colour, except that one device preset swaps to
            // a light grey in dark theme. Unavailable tiles get a grey chosen by theme.
            if (available)
                badgeBrush = ThemeService.Current.Mode == "Dark" && definition.PresetId == "device-blackberry"
                    ? "#C9D5E1"
                    : definition.Color;
            else
                badgeBrush = ThemeService.Current.Mode == "Dark" ? "#657387" : "#A1ABB8";

            // A tile is selected when its preset id matches the preset in PresetCombo. A disabled
            // tile shows its availability reason as its tooltip.
            _outputTargets.Add(new OutputTargetViewModel
            {
                Definition = definition,
                Label = label,
                IsEnabled = available,
                IsSelected = definition.PresetId == (PresetCombo.SelectedItem as ConversionPreset)?.Id,
                BadgeBrush = badgeBrush,
                ToolTip = available
                    ? LocalizationService.Current.Text("Output profile for {0}.", definition.Badge.Replace("\n", " "))
                    : reason
            });
        }

        // The page text is 1-based, so on the first of three pages it reads "1 / 3" and only Next
        // is enabled. Both buttons stay disabled while converting.
        FormatPageText.Text = $"{_formatPage + 1} / {OutputPages.Count}";
        PreviousFormatsButton.IsEnabled = !_isConverting && _formatPage > 0;
        NextFormatsButton.IsEnabled = !_isConverting && _formatPage < OutputPages.Count - 1;
        PreviousFormatsButton.ToolTip = T("Previous output formats ({0} of {1})", _formatPage + 1, OutputPages.Count);
        NextFormatsButton.ToolTip = T("Next output formats ({0} of {1})", _formatPage + 1, OutputPages.Count);
    }

    /// <summary>
    /// Checks run in a fixed order so the first failing rule supplies the tooltip: a missing or
    /// Unavailable preset, then join mode, which admits only presets passing IsJoinOutputPreset,
    /// then the queue. An empty queue enables every tile that passed the first two checks.
    /// Otherwise a Video tile needs video in every item, and an Audio tile needs audio in every
    /// item.
    /// </summary>
    private (bool Available, string Reason) GetTargetAvailability(OutputTargetDefinition definition)
    {
        if (definition.Requirement == OutputMediaRequirement.Unavailable || definition.PresetId == null)
            return (false, LocalizationService.Current.Text("This output is not available."));

        if (_joinMode)
        {
            var preset = PresetCatalog.All.FirstOrDefault(p => p.Id == definition.PresetId);
            if (preset == null || !IsJoinOutputPreset(preset))
                return (false, T("Join mode creates a video file. Choose a video output format."));
        }

        if (_mediaItems.Count == 0)
            return (true, LocalizationService.Current.Text("Output profile for {0}.", definition.Badge.Replace("\n", " ")));

        if (definition.Requirement == OutputMediaRequirement.Video && _mediaItems.Any(x => !x.HasVideo))
            return (false, LocalizationService.Current.Text("Unavailable: at least one queued file has no video or image stream."));

        if (definition.Requirement == OutputMediaRequirement.Audio && _mediaItems.Any(x => !x.HasAudio))
            return (false, LocalizationService.Current.Text("Unavailable: at least one queued file has no audio stream."));

        return (true, LocalizationService.Current.Text("Output profile for {0}.", definition.Badge.Replace("\n", " ")));
    }

    /// <summary>
    /// Works on a preset rather than a tile and adds a hardware-encoder check. A preset without
    /// video support is treated as audio-only and needs audio in every queued item.
    /// </summary>
    private bool IsPresetCompatible(ConversionPreset preset)
    {
        if (preset.RequiredHardwareEncoder != null && !_hardware.Supports(preset.RequiredHardwareEncoder))
            return false;

        if (_joinMode && !IsJoinOutputPreset(preset))
            return false;

        if (_mediaItems.Count == 0)
            return true;

        if (preset.SupportsVideo && _mediaItems.Any(x => !x.HasVideo))
            return false;

        if (!preset.SupportsVideo && _mediaItems.Any(x => !x.HasAudio))
            return false;

        return true;
    }

    private void UpdateQueueState()
    {
        if (!_isConverting && _mediaItems.Count > 0)
        {
            // The status is replaced only while it still shows one of the idle prompts, so a
            // message set elsewhere survives. The prompts are compared after translation by T,
            // matching the text that was displayed.
            if (OverallStatusText.Text == T("Ready — add files to begin")
                || OverallStatusText.Text == T("Ready — add a video to cut")
                || OverallStatusText.Text == T("Ready — add videos to join"))
            {
                OverallStatusText.Text = T(_joinMode
                    ? "Arrange the clips in output order"
                    : "Edit each video to select the part to keep");
            }
        }

        if (_mediaItems.Count > 0)
        {
            var selected = PresetCombo.SelectedItem as ConversionPreset;
            // In join mode the automatic switch happens only when the current preset is itself a
            // join output, so an incompatible non-join choice is left as it is.
            if (selected != null && !IsPresetCompatible(selected) && (!_joinMode || IsJoinOutputPreset(selected)))
            {
                // Takes the first catalog preset passing IsPresetCompatible. If none passes, the
                // incompatible selection stays.
                var compatible = PresetCatalog.All.FirstOrDefault(IsPresetCompatible);
                if (compatible != null)
                    PresetCombo.SelectedItem = compatible;
            }
        }

        QueueCountText.Text = LocalizationService.Current.Text("{0} file(s)", _mediaItems.Count);

        bool canPreview = false;
        if (!_isConverting)
        {
            // Preview falls back to the first queued item when nothing is selected. It needs an
            // editable source that has video.
            var item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
            canPreview = item != null && item.CanEditSource && item.HasVideo;
        }
        PreviewSampleButton.IsEnabled = canPreview;

        EmptyPanel.Visibility = _mediaItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SyncJoinState();
        UpdateModeUi();
        UpdateFormatPage();
        // Queued at Loaded priority, so localization is reapplied after higher-priority work such
        // as binding and rendering of the rebuilt items.
        Dispatcher.BeginInvoke(new Action(() => LocalizationService.Current.Apply(this)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// enabled is true when idle and false during a run. Most controls follow it, Cancel does the
    /// opposite, and Pause is enabled only during a run that is not a join conversion.
    /// </summary>
    private void ToggleEditing(bool enabled)
    {
        _editingEnabled = enabled;
        ConvertButton.IsEnabled = enabled;
        ImportToolbar.IsEnabled = enabled;
        CancelButton.IsEnabled = !enabled;
        PresetCombo.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        MediaList.IsEnabled = enabled;
        FormatPager.IsEnabled = enabled;
        PreviousFormatsButton.IsEnabled = enabled && _formatPage > 0;
        NextFormatsButton.IsEnabled = enabled && _formatPage < OutputPages.Count - 1;

        bool canPreview = false;
        if (enabled)
        {
            var item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
            canPreview = item != null && item.CanEditSource && item.HasVideo;
        }
        PreviewSampleButton.IsEnabled = canPreview;

        BrowsePresetsButton.IsEnabled = enabled;
        PauseQueueButton.IsEnabled = !enabled && !_isJoinConversion;
        // Retry is offered only when idle and at least one item reports CanRetry.
        RetryFailedButton.IsEnabled = enabled && _mediaItems.Any(item => item.CanRetry);
        LanguageCombo.IsEnabled = enabled;
        SyncJoinState();
        UpdateModeUi();

        // After editing is re-enabled on a window that is not closing, the tool update prompt is
        // queued at Background priority so pending UI work runs first.
        if (enabled && !_isClosing)
            Dispatcher.BeginInvoke(new Action(TryPromptToolUpdate), DispatcherPriority.Background);
    }

    /// <summary>
    /// An unselected preset is stored as "mp4-h264". A failed write to disk is ignored, so
    /// SaveRecovery still runs afterwards.
    /// </summary>
    private void SaveSettings()
    {
        _appSettings.ThemeMode = ThemeService.Current.Mode;
        _appSettings.Mode = _joinMode ? "join" : "cut";
        _appSettings.OutputDirectory = OutputFolderText.Text.Trim();
        _appSettings.LastPresetId = (PresetCombo.SelectedItem as ConversionPreset)?.Id ?? "mp4-h264";
        _appSettings.Resolution = SelectedContent(ResolutionCombo);
        _appSettings.FrameRate = SelectedContent(FrameRateCombo);
        _appSettings.UseHardwareAcceleration = HardwareCheck.IsChecked.GetValueOrDefault();
        _appSettings.PreserveMetadata = MetadataCheck.IsChecked.GetValueOrDefault();
        _appSettings.PreserveAllTracks = TracksCheck.IsChecked.GetValueOrDefault();
        _appSettings.HdrHandling = SelectedContent(HdrCombo);
        _appSettings.RateMode = _rateMode.ToString();
        _appSettings.VideoBitrateKbps = _videoBitrateKbps;
        _appSettings.TargetSizeMb = _targetSizeMb;
        _appSettings.TwoPass = _twoPass;
        _appSettings.JoinStrategy = _joinStrategy.ToString();
        _appSettings.Language = LocalizationService.Current.LanguageCode;

        try
        {
            _settingsService.Save(_appSettings);
        }
        catch
        {
        }

        SaveRecovery();
    }

    /// <summary>
    /// Walks folders depth-first with an explicit stack and lazily yields files whose extension is
    /// in SupportedExtensions. A folder that cannot be listed contributes nothing rather than
    /// ending the walk. Each folder's files are yielded before its subfolders are pushed.
    /// </summary>
    private static IEnumerable<string> EnumerateMediaFilesSafe(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] files = Array.Empty<string>();
            string[] directories = Array.Empty<string>();

            try
            {
                files = Directory.GetFiles(current);
            }
            catch
            {
            }

            try
            {
                directories = Directory.GetDirectories(current);
            }
            catch
            {
            }

            foreach (var file in files)
            {
                if (MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(file)))
                    yield return file;
            }

            foreach (var directory in directories)
                pending.Push(directory);
        }
    }

    private static string SelectedContent(ComboBox combo)
    {
        var item = combo.SelectedItem as ComboBoxItem;
        // Prefers the item's Tag, then its Content, then the combo's text, so a stored value
        // matches the Tag whenever one is set.
        return item?.Tag?.ToString() ?? item?.Content?.ToString() ?? combo.Text;
    }

    private static void SelectComboByContent(ComboBox combo, string content, int fallback)
    {
        var match = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x =>
            string.Equals(x.Tag?.ToString(), content, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase));

        // Matches Tag or Content ignoring case. With no match it selects the clamped fallback
        // index, so fallback 5 on a three-item combo selects index 2.
        combo.SelectedItem = match ?? combo.Items[Math.Clamp(fallback, 0, combo.Items.Count - 1)];
    }

    private static HdrHandling ParseHdrHandling(string value)
    {
        // Text that does not parse as an HdrHandling name yields Auto.
        return Enum.TryParse<HdrHandling>(value, out var handling) ? handling : HdrHandling.Auto;
    }

    private static int ParseBitrate(string value, int fallback)
    {
        // Reads the leading integer, so "8000 kbps" gives 8000. Text without a leading integer,
        // such as "Auto" or an empty string, returns fallback.
        return int.TryParse(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var bitrate)
            ? bitrate
            : fallback;
    }

    private static string FormatEta(TimeSpan eta)
    {
        // Hours appear only from one hour upward, so 75 minutes shows 1:15:00 and 90 seconds shows
        // 1:30.
        return eta.TotalHours >= 1 ? eta.ToString("h\\:mm\\:ss") : eta.ToString("m\\:ss");
    }

    private static string LocalizeFilter(string filter)
    {
        // Filter text alternates descriptions and patterns separated by '|', so only the even
        // indexes (the descriptions) are translated and "Video|*.mp4" keeps "*.mp4" unchanged.
        var parts = filter.Split('|');
        for (int i = 0; i < parts.Length; i += 2)
            parts[i] = T(parts[i]);
        return string.Join('|', parts);
    }

    private static string T(string english, params object[] arguments)
    {
        return LocalizationService.Current.Text(english, arguments);
    }
}
