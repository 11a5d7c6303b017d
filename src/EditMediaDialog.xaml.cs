/*
 * Runs a modal editor for one MediaItem. The constructor copies the item's trim range, segments,
 * chapters, crop, rotation, subtitle, audio, effect and watermark settings into controls and local
 * collections, and Apply_Click alone writes them back. The preview goes through
 * PreviewProxyService and a MediaElement. When opening, seeking or playing fails or stalls, it
 * retries once with a forced proxy and then falls back to still frames from PreviewFrameService.
 * Control changes are recorded as whole EditorState snapshots on undo and redo stacks. Visual crop
 * and watermark dragging convert pointer positions between the letterboxed viewport and source or
 * output pixels.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class EditMediaDialog : Window
{
    /// <summary>
    /// The item under edit. It is read for initial values and written only in Apply_Click, so
    /// closing with Cancel leaves it as it was.
    /// </summary>
    private readonly MediaItem _item;
    private readonly FfmpegLocator _locator;
    /// <summary>
    /// Cancelled and disposed in Window_Closing. Proxy preparation uses its token, and every frame
    /// extraction links to it, so closing the window stops outstanding preview work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Working copies bound to the list and grid. Segments are rebuilt as new MediaSegment objects,
    /// so edits here do not reach _item.Segments until Apply copies them back.
    /// </summary>
    private readonly ObservableCollection<MediaSegment> _segments = new();
    private readonly ObservableCollection<MediaChapter> _chapters = new();
    /// <summary>
    /// The undo stack holds snapshots taken before edits, newest on top, and RememberUndo caps it
    /// at 100. The redo stack holds states displaced by Undo and is cleared whenever a new edit is
    /// recorded.
    /// </summary>
    private readonly Stack<EditorState> _undoStates = new();
    private readonly Stack<EditorState> _redoStates = new();
    /// <summary>
    /// The last snapshot ObserveEditorChange has seen; it is pushed as the undo point when the next
    /// real change arrives. It stays null until the constructor captures it, so control events
    /// raised while the constructor fills controls are ignored.
    /// </summary>
    private EditorState? _lastObservedState;
    /// <summary>
    /// Set while RestoreEditorState writes controls, so the change events and mouse handlers it
    /// triggers add no new history entries.
    /// </summary>
    private bool _restoringEditorState;
    /// <summary>
    /// Subtitle stream metadata with no control of its own in this window. It starts from the item,
    /// is replaced by a subtitle studio result, and is carried through undo snapshots.
    /// </summary>
    private string _subtitleLanguage = "und";
    private string _subtitleTitle = string.Empty;
    private bool _subtitleDefault;
    private bool _subtitleForced;
    /// <summary>
    /// Status text shown once media opens and after a seek settles; it is replaced by the prepared
    /// source's description.
    /// </summary>
    private string _previewDescription = "Preview";
    /// <summary>
    /// A studio result that is not committed yet. Apply commits it only if the path box still names
    /// its file; choosing a new studio result or closing the window disposes it.
    /// </summary>
    private OwnedSubtitleCandidate? _pendingSubtitleCandidate;
    /// <summary>
    /// Snapshot of every editable value. Sliders are stored in slider units and crop values as raw
    /// field text, so a restore writes back exactly what was shown, even invalid crop text.
    /// Timeline position is not part of it.
    /// </summary>
    private sealed class EditorState
    {
        public double Lower { get; init; }
        public double Upper { get; init; }
        public string Rotation { get; init; } = "None";
        public string CropLeft { get; init; } = "0";
        public string CropTop { get; init; } = "0";
        public string CropRight { get; init; } = "0";
        public string CropBottom { get; init; } = "0";
        public bool BurnSubtitles { get; init; }
        public string SubtitlePath { get; init; } = string.Empty;
        public string SubtitleLanguage { get; init; } = "und";
        public string SubtitleTitle { get; init; } = string.Empty;
        public bool SubtitleDefault { get; init; }
        public bool SubtitleForced { get; init; }
        public bool NormalizeAudio { get; init; }
        public double AudioGain { get; init; }
        public bool AudioNoiseReduction { get; init; }
        public bool AudioCompressor { get; init; }
        public bool Deinterlace { get; init; }
        public bool Detelecine { get; init; }
        public int Denoise { get; init; }
        public int Deband { get; init; }
        public int Sharpen { get; init; }
        public double Brightness { get; init; }
        public double Contrast { get; init; }
        public double Saturation { get; init; }
        public double Gamma { get; init; }
        public double Hue { get; init; }
        public double FadeIn { get; init; }
        public double FadeOut { get; init; }
        public bool Grayscale { get; init; }
        public bool WatermarkEnabled { get; init; }
        public string? WatermarkPath { get; init; }
        public WatermarkPlacement WatermarkPlacement { get; init; }
        public double WatermarkX { get; init; }
        public double WatermarkY { get; init; }
        public double WatermarkSize { get; init; }
        public double WatermarkOpacity { get; init; }
        /// <summary>
        /// CaptureEditorState fills these with newly built segments and Clone results, so later
        /// edits to the bound rows leave stored snapshots unchanged.
        /// </summary>
        public MediaSegment[] Segments { get; init; } = Array.Empty<MediaSegment>();
        public MediaChapter[] Chapters { get; init; } = Array.Empty<MediaChapter>();
    }
    /// <summary>
    /// Tells CropCanvas_MouseMove what a press changes. New draws a fresh rectangle, Move
    /// translates the rectangle, and each edge or corner value resizes only those sides.
    /// HitTestCropMode picks the value at mouse-down.
    /// </summary>
    private enum CropDragMode
    {
        None,
        New,
        Move,
        Left,
        Right,
        Top,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
    private readonly PreviewFrameService _frameService;
    private readonly PreviewProxyService _proxyService;
    /// <summary>
    /// The playback timer polls the player every 100 ms. The debounce delays still-frame extraction
    /// by 110 ms. The seek timer limits drag seeks to one per 70 ms. The watchdog gives the player
    /// 8 s to raise MediaOpened.
    /// </summary>
    private readonly DispatcherTimer _playbackTimer;
    private readonly DispatcherTimer _previewDebounce;
    private readonly DispatcherTimer _seekTimer;
    private readonly DispatcherTimer _openWatchdog;
    /// <summary>
    /// Replaced on each still-frame request, so a newer request cancels the extraction still
    /// running for an older playhead position.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private bool _mediaReady;
    private bool _isPlaying;
    private bool _usingProxy;
    /// <summary>
    /// Allows a single automatic retry through a forced proxy. Once it is set, later open, seek or
    /// stall failures go to the frame preview or a buffering message instead.
    /// </summary>
    private bool _proxyRecoveryStarted;
    /// <summary>
    /// These record whether playback should resume when a scrub ends, or once a proxy that replaced
    /// a stalled player has opened.
    /// </summary>
    private bool _resumeAfterScrub;
    private bool _playWhenOpened;
    private bool _isClosing;
    /// <summary>
    /// Newest seek target not yet sent to the player. Intermediate targets overwrite it, so a
    /// throttled drag only seeks to the latest position.
    /// </summary>
    private double? _pendingSeek;
    /// <summary>
    /// Position and count of 100 ms ticks without progress, used by PlaybackTimer_Tick to detect a
    /// stalled player.
    /// </summary>
    private double _lastPlaybackPosition;
    private int _stalledPlaybackTicks;
    /// <summary>
    /// File used for still-frame extraction. It becomes the proxy file when a proxy is prepared and
    /// returns to the original file when preparation fails.
    /// </summary>
    private string _frameSourcePath;
    private string? _watermarkPath;
    /// <summary>
    /// The position is normalised over the free space left of the overlay. X 0 puts its left edge
    /// on the frame's left, and X 1 puts its right edge on the frame's right; Y works the same way.
    /// The defaults of 0.98 match the BottomRight preset.
    /// </summary>
    private WatermarkPlacement _watermarkPlacement = WatermarkPlacement.BottomRight;
    private double _watermarkX = 0.98;
    private double _watermarkY = 0.98;
    /// <summary>
    /// Width over height of the loaded PNG, used to size the overlay box; e.g. a 400×200 image
    /// gives 2.
    /// </summary>
    private double _watermarkAspect = 2;
    /// <summary>
    /// These stay false while the constructor fills controls, so selection, focus and settings
    /// handlers ignore the initial values.
    /// </summary>
    private bool _watermarkControlsReady;
    /// <summary>
    /// Set while code selects a placement, so the selection handler does not reset X and Y to that
    /// preset's corner.
    /// </summary>
    private bool _suppressWatermarkPositionChange;
    private bool _isDraggingWatermark;
    private Point _watermarkDragOffset;
    private bool _cropModeActive;
    private bool _isDraggingCrop;
    private CropDragMode _cropDragMode;
    private Point _cropDragStart;
    private Rect _cropDragStartRect;
    /// <summary>
    /// Crop rectangle in viewport and canvas units, not source pixels. It is kept in step with the
    /// four crop fields through UpdateCropSelectionFromFields and CalculateCropEdges.
    /// </summary>
    private Rect _cropSelection;
    /// <summary>
    /// Field values when crop mode was entered; Escape restores them through ExitCropMode.
    /// </summary>
    private (int left, int top, int right, int bottom) _cropBeforeMode;
    private bool _cropControlsReady;
    /// <summary>
    /// Seconds per frame for frame stepping. A zero or negative rate falls back to 30 fps, and the
    /// rate is clamped to 1 to 240. So 25 fps gives 0.04 s and an 1000 fps report gives about
    /// 0.00417 s.
    /// </summary>
    private double FrameDuration => 1.0 / Math.Clamp(_item.FrameRate > 0 ? _item.FrameRate : 30, 1, 240);

    /// <summary>
    /// Loads item values into controls before the routed undo handlers and the baseline snapshot
    /// exist, so filling controls creates no history. Range, segment and chapter handling is
    /// attached only after the timeline holds its initial range.
    /// </summary>
    public EditMediaDialog(MediaItem item, FfmpegLocator locator)
    {
        _item = item;
        _locator = locator;
        InitializeComponent();
        LocalizationService.Current.Apply(this);
        _frameSourcePath = item.FilePath;
        _frameService = new PreviewFrameService(locator);
        _proxyService = new PreviewProxyService(locator);
        // This constructor overload starts the timer at once. The other timers are disabled
        // explicitly, while this one's ticks just return until the media is ready and playing.
        _playbackTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, PlaybackTimer_Tick, Dispatcher);
        _previewDebounce = new DispatcherTimer(TimeSpan.FromMilliseconds(110), DispatcherPriority.Background, PreviewDebounce_Tick, Dispatcher) { IsEnabled = false };
        _seekTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(70), DispatcherPriority.Input, SeekTimer_Tick, Dispatcher) { IsEnabled = false };
        _openWatchdog = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background, OpenWatchdog_Tick, Dispatcher) { IsEnabled = false };
        FileNameText.Text = item.FileName;
        MediaInfoText.Text = item.MediaSummary + "  •  " + item.DurationText;
        // Selects the combo entry whose Tag equals the enum name. If no tag matches, the index
        // stays -1 and the next line picks the first entry.
        foreach (ComboBoxItem rotation in RotationCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(rotation.Tag?.ToString(), item.Rotation.ToString(), StringComparison.Ordinal)) RotationCombo.SelectedItem = rotation;
        }
        RotationCombo.SelectedIndex = Math.Max(0, RotationCombo.SelectedIndex);
        CropLeftText.Text = item.CropLeft.ToString(CultureInfo.InvariantCulture);
        CropTopText.Text = item.CropTop.ToString(CultureInfo.InvariantCulture);
        CropRightText.Text = item.CropRight.ToString(CultureInfo.InvariantCulture);
        CropBottomText.Text = item.CropBottom.ToString(CultureInfo.InvariantCulture);
        // Visual crop needs real pixel dimensions to map between viewport units and source pixels,
        // so it is disabled without video or with unknown size.
        CropSelectButton.IsEnabled = item.HasVideo && item.Width > 1 && item.Height > 1;
        CropAspectCombo.IsEnabled = CropSelectButton.IsEnabled;
        _cropControlsReady = true;
        BurnSubtitleCheck.IsChecked = item.BurnSubtitles;
        SubtitleText.Text = item.SubtitlePath ?? string.Empty;
        _subtitleLanguage = item.SubtitleLanguage;
        _subtitleTitle = item.SubtitleTitle;
        _subtitleDefault = item.SubtitleDefault;
        _subtitleForced = item.SubtitleForced;
        NormalizeAudioCheck.IsChecked = item.NormalizeAudio;
        AudioGainSlider.Value = Math.Clamp(item.AudioGainDb, -30, 20);
        AudioNoiseReductionCheck.IsChecked = item.AudioNoiseReduction;
        AudioCompressorCheck.IsChecked = item.AudioCompressor;
        DeinterlaceCheck.IsChecked = item.Deinterlace;
        DetelecineCheck.IsChecked = item.Detelecine;
        // Strength combos use tags 0 to 3. SelectComboByTag selects the first entry when a tag is
        // missing.
        SelectComboByTag(DenoiseCombo, Math.Clamp(item.DenoiseStrength, 0, 3).ToString());
        SelectComboByTag(DebandCombo, Math.Clamp(item.DebandStrength, 0, 3).ToString());
        SelectComboByTag(SharpenCombo, Math.Clamp(item.SharpenStrength, 0, 3).ToString());
        // Colour values are stored as factors and shown as percent, so brightness 0.25 appears as
        // 25 and contrast 1.0 as 100. Apply_Click divides by 100 again.
        BrightnessSlider.Value = Math.Clamp(item.Brightness * 100, -100, 100);
        ContrastSlider.Value = Math.Clamp(item.Contrast * 100, 10, 300);
        SaturationSlider.Value = Math.Clamp(item.Saturation * 100, 0, 300);
        GammaSlider.Value = Math.Clamp(item.Gamma * 100, 10, 300);
        HueSlider.Value = Math.Clamp(item.HueDegrees, -180, 180);
        FadeInSlider.Value = Math.Clamp(item.FadeInSeconds, 0, 10);
        FadeOutSlider.Value = Math.Clamp(item.FadeOutSeconds, 0, 10);
        GrayscaleCheck.IsChecked = item.Grayscale;
        _watermarkPath = item.WatermarkPath;
        _watermarkPlacement = item.WatermarkPlacement;
        _watermarkX = Math.Clamp(item.WatermarkX, 0, 1);
        _watermarkY = Math.Clamp(item.WatermarkY, 0, 1);
        WatermarkPathText.Text = item.WatermarkPath ?? string.Empty;
        EnableWatermarkCheck.IsChecked = item.HasWatermark;
        EnableWatermarkCheck.IsEnabled = item.HasVideo;
        WatermarkSizeSlider.Value = Math.Clamp(item.WatermarkScalePercent, 5, 50);
        WatermarkOpacitySlider.Value = Math.Clamp(item.WatermarkOpacityPercent, 10, 100);
        SelectWatermarkPlacement(item.WatermarkPlacement);
        // Loading the image sets the preview source and _watermarkAspect, which
        // UpdateWatermarkPreview needs before it shows and sizes the overlay.
        if (item.HasWatermark) LoadWatermarkPreview(item.WatermarkPath!);
        _watermarkControlsReady = true;
        UpdateWatermarkPreview();
        // Duration is floored at 1 ms so the timeline keeps a positive range. The end is clamped
        // to at least the start: a 60 s file with a stored start of 70 s gives start 60 and end
        // 60.
        double maximum = Math.Max(0.001, item.Duration.TotalSeconds);
        double start = Math.Clamp(item.TrimStart?.TotalSeconds ?? 0, 0, maximum);
        double end = Math.Clamp(item.TrimEnd?.TotalSeconds ?? maximum, start, maximum);
        Timeline.Maximum = maximum;
        Timeline.SetRange(start, end, start, false);
        // Handlers are attached after the initial SetRange, so setting up the range triggers no
        // seeks, frame loads or undo points.
        Timeline.ValuesChanged += Timeline_ValuesChanged;
        Timeline.PositionDragStarted += Timeline_PositionDragStarted;
        Timeline.PositionDragCompleted += Timeline_PositionDragCompleted;
        // A handle drag records an undo point before the range moves, so the whole drag undoes as
        // one step.
        Timeline.RangeDragStarted += (_, _) => RememberUndo();
        foreach (MediaSegment segment in item.Segments) _segments.Add(new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End });
        SegmentList.ItemsSource = _segments;
        foreach (MediaChapter chapter in item.Chapters) _chapters.Add(chapter.Clone());
        ChapterGrid.ItemsSource = _chapters;
        ApplyChapterLocalization();
        UpdateTimelineText();
        // Editing begins when a user actually changes a control — not merely
        // because the dialog was opened.  Seeking or previewing is non-destructive.
        EditTabs.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(EditorControl_PreviewMouseDown), true);
        // handledEventsToo is true, so changes are seen even when a control marks its event
        // handled. Each of these handlers funnels into ObserveEditorChange, which compares
        // snapshots, so events that change no value add no history.
        AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(EditorValue_Changed), true);
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(EditorToggle_Changed), true);
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(EditorToggle_Changed), true);
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(EditorSelection_Changed), true);
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(EditorText_Changed), true);
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(EditorButton_Click), true);
        // Baseline for change detection; ObserveEditorChange ignores every event until this
        // exists.
        _lastObservedState = CaptureEditorState();
        Loaded += EditMediaDialog_Loaded;
        PreviewKeyDown += EditMediaDialog_PreviewKeyDown;
        LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
    }

    /// <summary>
    /// Audio-only items skip proxy preparation and open the file directly. Video goes through
    /// PrepareAndOpenPreviewAsync, which may build a proxy first.
    /// </summary>
    private async void EditMediaDialog_Loaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Current.Apply(this);
        // Shows the stored thumbnail, if any, while the player or proxy is still being prepared.
        ShowInitialThumbnail();
        if (!_item.HasVideo)
        {
            NoVideoPanel.Visibility = Visibility.Visible;
            ShowBusy(T("Opening audio preview"));
            OpenMediaSource(new PreviewSource(_item.FilePath, false, _previewDescription = T("Audio preview")));
            return;
        }
        await PrepareAndOpenPreviewAsync(false);
    }

    /// <summary>
    /// Pauses and disables playback, asks the proxy service for a playable source (a forced proxy
    /// when forceProxy is set), reports its progress on the busy overlay, then opens the result. A
    /// failure switches to still frames from the original file.
    /// </summary>
    private async Task PrepareAndOpenPreviewAsync(bool forceProxy)
    {
        if (_isClosing) return;
        Pause();
        _mediaReady = false;
        PlayPauseButton.IsEnabled = false;
        ShowBusy(T(forceProxy ? "Optimizing preview for smooth playback" : "Checking preview compatibility"));
        // Progress is created on the UI thread, so its callbacks run there and may touch controls
        // directly.
        var progress = new Progress<PreviewPreparationProgress>(value =>
        {
            if (_isClosing) return;
            ShowBusy(T(value.Message), value.IsIndeterminate ? null : value.Percent);
            PreviewStatusText.Text = T(value.Message);
        });
        try
        {
            PreviewSource source = await _proxyService.PrepareAsync(_item, progress, _lifetime.Token, forceProxy).ConfigureAwait(true);
            // The window may have closed during the await, so _isClosing is checked again before
            // touching the player.
            if (_isClosing) return;
            _frameSourcePath = source.FilePath;
            _usingProxy = source.IsProxy;
            _previewDescription = T(source.Description);
            OpenMediaSource(source);
        }
        catch (OperationCanceledException) when (_isClosing || _lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any failure other than a closing cancellation falls back to stills from the original
            // file, since no proxy path is known.
            _frameSourcePath = _item.FilePath;
            PreviewStatusText.ToolTip = T("Preview playback could not start. A still-frame preview is available.");
            ActivateFramePreview("Frame preview — playback unavailable");
        }
    }

    /// <summary>
    /// Restarts the MediaElement on a new source and arms the 8 s watchdog before Play. MediaOpened
    /// pauses it and seeks to the playhead, so nothing plays until StartPlayback.
    /// </summary>
    private void OpenMediaSource(PreviewSource source)
    {
        try
        {
            _openWatchdog.Stop();
            _mediaReady = false;
            PreviewMedia.Stop();
            PreviewMedia.Close();
            PreviewMedia.Source = new Uri(source.FilePath);
            PreviewMedia.Volume = 0.75;
            PreviewStatusText.Text = T(source.IsProxy ? "Opening optimized preview" : "Opening preview");
            ShowBusy(PreviewStatusText.Text);
            _openWatchdog.Start();
            PreviewMedia.Play();
        }
        catch (Exception)
        {
            PreviewStatusText.ToolTip = T("Preview playback could not start. A still-frame preview is available.");
            // A synchronous open error on a non-proxy video source starts the single forced-proxy
            // retry. Otherwise the preview switches to still frames.
            if (_item.HasVideo && !source.IsProxy && !_proxyRecoveryStarted)
            {
                _proxyRecoveryStarted = true;
                _ = PrepareAndOpenPreviewAsync(true);
            }
            else ActivateFramePreview("Frame preview — playback unavailable");
        }
    }

    /// <summary>
    /// Marks the player ready, swaps the still image for video and seeks to the playhead, which may
    /// have moved while the source was opening.
    /// </summary>
    private void PreviewMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        _openWatchdog.Stop();
        PreviewMedia.Pause();
        _mediaReady = true;
        _stalledPlaybackTicks = 0;
        _lastPlaybackPosition = Timeline.Position;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewMedia.Visibility = Visibility.Visible;
        BusyOverlay.Visibility = Visibility.Collapsed;
        PlayPauseButton.IsEnabled = true;
        PreviewStatusText.Text = _previewDescription;
        SeekMediaImmediate(Timeline.Position);
        // Set by stall recovery, so playback continues on the proxy that replaced a stalled
        // player.
        if (_playWhenOpened)
        {
            _playWhenOpened = false;
            StartPlayback();
        }
    }

    /// <summary>
    /// Uses the same recovery order as the watchdog: one forced-proxy attempt when video is playing
    /// from the original file, otherwise still frames.
    /// </summary>
    private async void PreviewMedia_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _openWatchdog.Stop();
        PreviewStatusText.ToolTip = T("Preview playback could not start. A still-frame preview is available.");
        if (_item.HasVideo && !_usingProxy && !_proxyRecoveryStarted)
        {
            _proxyRecoveryStarted = true;
            await PrepareAndOpenPreviewAsync(true).ConfigureAwait(true);
            return;
        }
        ActivateFramePreview("Frame preview — playback unavailable");
    }

    /// <summary>
    /// At the end of the media the playhead goes back to the range start, not the file start.
    /// </summary>
    private void PreviewMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        Pause();
        SetTimelinePosition(Timeline.LowerValue, true);
    }

    /// <summary>
    /// Fires once, 8 s after OpenMediaSource. It does nothing if MediaOpened has already arrived or
    /// the window is closing.
    /// </summary>
    private async void OpenWatchdog_Tick(object? sender, EventArgs e)
    {
        _openWatchdog.Stop();
        if (_mediaReady || _isClosing) return;
        if (_item.HasVideo && !_usingProxy && !_proxyRecoveryStarted)
        {
            _proxyRecoveryStarted = true;
            await PrepareAndOpenPreviewAsync(true).ConfigureAwait(true);
            return;
        }
        ActivateFramePreview("Frame preview — player timed out");
    }

    /// <summary>
    /// Switches the preview to extracted stills. With _mediaReady false, timeline moves and
    /// SetTimelinePosition request frames instead of seeks, and the play button stays disabled.
    /// </summary>
    private void ActivateFramePreview(string status)
    {
        Pause();
        _openWatchdog.Stop();
        _mediaReady = false;
        // Errors from stopping the element are ignored, because it is hidden next anyway.
        try { PreviewMedia.Stop(); } catch { }
        PreviewMedia.Visibility = Visibility.Collapsed;
        PreviewImage.Visibility = _item.HasVideo ? Visibility.Visible : Visibility.Collapsed;
        BusyOverlay.Visibility = Visibility.Collapsed;
        PlayPauseButton.IsEnabled = false;
        PreviewStatusText.Text = T(status);
        ScheduleFramePreview(true);
    }

    /// <summary>
    /// Range changes only refresh the text. Position changes reach the player as throttled seeks
    /// during a drag and immediate seeks otherwise. Without a ready player they request a still
    /// frame, debounced during drags.
    /// </summary>
    private void Timeline_ValuesChanged(object? sender, TimelineChangedEventArgs e)
    {
        UpdateTimelineText();
        if (e.Kind != TimelineChangedKind.Position) return;
        // A direct playhead change pauses playback; a drag has already been paused by
        // Timeline_PositionDragStarted.
        if (_isPlaying && !Timeline.IsPositionDragging) Pause();
        if (_mediaReady) ScheduleSeek(Timeline.Position, !Timeline.IsPositionDragging);
        else ScheduleFramePreview(!Timeline.IsPositionDragging);
    }

    private void Timeline_PositionDragStarted(object? sender, EventArgs e)
    {
        _resumeAfterScrub = _isPlaying;
        Pause();
        PreviewStatusText.Text = _mediaReady ? T("Seeking…") : PreviewStatusText.Text;
    }

    /// <summary>
    /// Issues one exact seek or still frame at the drop point, because throttled drag seeks may
    /// have skipped the last position. It then resumes if the media was playing before the drag.
    /// </summary>
    private void Timeline_PositionDragCompleted(object? sender, EventArgs e)
    {
        if (_mediaReady) SeekMediaImmediate(Timeline.Position);
        else ScheduleFramePreview(true);
        if (_resumeAfterScrub && _mediaReady) StartPlayback();
        _resumeAfterScrub = false;
    }

    /// <summary>
    /// Rewrites the four time boxes, the overlay clock and the range summary from the timeline.
    /// RefreshSegments also writes RangeSummaryText, so whichever runs last is shown.
    /// </summary>
    private void UpdateTimelineText()
    {
        StartText.Text = FormatTime(TimeSpan.FromSeconds(Timeline.LowerValue));
        EndText.Text = FormatTime(TimeSpan.FromSeconds(Timeline.UpperValue));
        CurrentTimeText.Text = FormatTime(TimeSpan.FromSeconds(Timeline.Position));
        TotalTimeText.Text = FormatTime(_item.Duration);
        PreviewPositionOverlay.Text = CurrentTimeText.Text;
        double selectedDuration = Math.Max(0, Timeline.UpperValue - Timeline.LowerValue);
        // Example: a range of 10 s to 25.5 s shows "Keeping 00:00:15.500 • 00:00:10.000 to
        // 00:00:25.500".
        RangeSummaryText.Text = T("Keeping {0}  •  {1} to {2}", FormatTime(TimeSpan.FromSeconds(selectedDuration)), FormatTime(TimeSpan.FromSeconds(Timeline.LowerValue)), FormatTime(TimeSpan.FromSeconds(Timeline.UpperValue)));
    }

    /// <summary>
    /// Throttles rather than debounces. The timer starts only if it is not already running, so
    /// during a continuous drag a seek to the newest _pendingSeek lands every 70 ms.
    /// </summary>
    private void ScheduleSeek(double seconds, bool immediate)
    {
        if (!_mediaReady) return;
        _pendingSeek = seconds;
        if (immediate) { _seekTimer.Stop(); ApplyPendingSeek(); }
        else if (!_seekTimer.IsEnabled) _seekTimer.Start();
    }

    private void SeekTimer_Tick(object? sender, EventArgs e)
    {
        _seekTimer.Stop();
        ApplyPendingSeek();
    }

    /// <summary>
    /// Sends the stored target once and clears it, so a timer tick after an immediate seek does
    /// nothing.
    /// </summary>
    private void ApplyPendingSeek()
    {
        if (_pendingSeek is not { } seconds || !_mediaReady) return;
        _pendingSeek = null;
        SeekMediaImmediate(seconds);
    }

    /// <summary>
    /// Clamps the target to 0 through the timeline maximum before seeking. A seek exception is
    /// treated like a playback failure: it starts the single proxy retry, or else switches to
    /// stills.
    /// </summary>
    private void SeekMediaImmediate(double seconds)
    {
        if (!_mediaReady) return;
        try
        {
            // Assigning Position is the seek itself; the stall counters restart from here so a
            // jump is not taken for progress or for a stall.
            PreviewMedia.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Timeline.Maximum));
            _lastPlaybackPosition = seconds;
            _stalledPlaybackTicks = 0;
            PreviewStatusText.Text = Timeline.IsPositionDragging ? T("Seeking…") : _previewDescription;
        }
        catch
        {
            if (!_usingProxy && !_proxyRecoveryStarted)
            {
                _proxyRecoveryStarted = true;
                _ = PrepareAndOpenPreviewAsync(true);
            }
            else ActivateFramePreview("Frame preview — seek unavailable");
        }
    }

    /// <summary>
    /// Audio-only items never request frames. Stopping the debounce first means each request
    /// replaces the last one; immediate requests skip the 110 ms wait.
    /// </summary>
    private void ScheduleFramePreview(bool immediate = false)
    {
        if (!_item.HasVideo) return;
        _previewDebounce.Stop();
        if (immediate) _ = LoadFramePreviewAsync();
        else _previewDebounce.Start();
    }

    private async void PreviewDebounce_Tick(object? sender, EventArgs e)
    {
        _previewDebounce.Stop();
        await LoadFramePreviewAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Cancels and disposes the previous request's token source, then links a new one to _lifetime
    /// so closing also cancels it. The playhead position is recorded before the await so the result
    /// can be checked against it.
    /// </summary>
    private async Task LoadFramePreviewAsync()
    {
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        double requestedPosition = Timeline.Position;
        try
        {
            if (!_mediaReady) PreviewStatusText.Text = T("Loading frame…");
            string path = await _frameService.ExtractAsync(_frameSourcePath, TimeSpan.FromSeconds(requestedPosition), _previewCancellation.Token).ConfigureAwait(true);
            // A late frame is dropped if the playhead has moved more than 50 ms away, e.g. a frame
            // requested at 12.00 s while the playhead is now at 12.30 s.
            if (_isClosing || Math.Abs(Timeline.Position - requestedPosition) > 0.05) return;
            PreviewImage.Source = LoadBitmap(path);
            // While the player is ready the image stays collapsed and only its source is
            // refreshed, so the status text is left alone.
            if (!_mediaReady)
            {
                PreviewImage.Visibility = Visibility.Visible;
                PreviewStatusText.Text = T("Frame preview");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!_mediaReady)
            {
                PreviewStatusText.Text = T("Preview unavailable");
                PreviewStatusText.ToolTip = T("A preview frame could not be created.");
            }
        }
    }

    /// <summary>
    /// Starting from outside the kept range, or at or after its end, rewinds to its start first.
    /// With a range of 10 to 20 s and the playhead at 20 s, playback restarts at 10 s.
    /// </summary>
    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (!_mediaReady) return;
        if (_isPlaying) Pause();
        else
        {
            if (Timeline.Position < Timeline.LowerValue || Timeline.Position >= Timeline.UpperValue)
                SetTimelinePosition(Timeline.LowerValue, true);
            StartPlayback();
        }
    }

    /// <summary>
    /// Resets stall detection from the player's real position before starting the 100 ms poll, so
    /// the first ticks are not counted as stalled.
    /// </summary>
    private void StartPlayback()
    {
        if (!_mediaReady) return;
        _isPlaying = true;
        _stalledPlaybackTicks = 0;
        _lastPlaybackPosition = PreviewMedia.Position.TotalSeconds;
        IconAssist.SetName(PlayPauseButton, "pause");
        PreviewStatusText.Text = _previewDescription;
        PreviewMedia.Play();
        _playbackTimer.Start();
    }

    /// <summary>
    /// Can be called whether or not playing. The player itself is paused only when ready, and
    /// exceptions from it are ignored.
    /// </summary>
    private void Pause()
    {
        _isPlaying = false;
        IconAssist.SetName(PlayPauseButton, "play");
        _playbackTimer.Stop();
        if (_mediaReady) { try { PreviewMedia.Pause(); } catch { } }
    }

    /// <summary>
    /// Mirrors the player position onto the timeline while playing, stops at the range end and
    /// watches for a player that stops advancing.
    /// </summary>
    private void PlaybackTimer_Tick(object? sender, EventArgs e)
    {
        if (!_mediaReady || !_isPlaying) return;
        double position = PreviewMedia.Position.TotalSeconds;
        // Playback halts within 10 ms of the range end and the playhead returns to the range
        // start.
        if (position >= Timeline.UpperValue - 0.01)
        {
            Pause();
            SetTimelinePosition(Timeline.LowerValue, true);
            return;
        }
        Timeline.SetPosition(position, false);
        UpdateTimelineText();
        // Progress of more than 15 ms since the last recorded position counts as playing and
        // resets the stall count.
        if (position > _lastPlaybackPosition + 0.015)
        {
            _lastPlaybackPosition = position;
            _stalledPlaybackTicks = 0;
            return;
        }
        // Thirty stalled ticks, about 3 s at 100 ms, start one forced-proxy retry that resumes
        // playing once opened. Audio-only items never retry; after the retry, stalls only show a
        // buffering message.
        _stalledPlaybackTicks++;
        if (_stalledPlaybackTicks < 30 || !_item.HasVideo) return;
        _stalledPlaybackTicks = 0;
        if (!_usingProxy && !_proxyRecoveryStarted)
        {
            _proxyRecoveryStarted = true;
            _playWhenOpened = true;
            Pause();
            _ = PrepareAndOpenPreviewAsync(true);
        }
        else PreviewStatusText.Text = T("Preview is buffering…");
    }

    /// <summary>
    /// Moves the playhead without raising a timeline notification (the false argument), then
    /// refreshes the text. It then seeks or loads a still at once when seek is true.
    /// </summary>
    private void SetTimelinePosition(double value, bool seek)
    {
        Timeline.SetPosition(value, false);
        UpdateTimelineText();
        if (seek && _mediaReady) SeekMediaImmediate(Timeline.Position);
        else if (seek) ScheduleFramePreview(true);
    }

    private void StepBack_Click(object sender, RoutedEventArgs e) { Pause(); Timeline.Position -= 1; }
    private void StepForward_Click(object sender, RoutedEventArgs e) { Pause(); Timeline.Position += 1; }
    /// <summary>
    /// Frame steps move by FrameDuration, e.g. about 0.0417 s at 24 fps; each step pauses first.
    /// </summary>
    private void FrameBack_Click(object sender, RoutedEventArgs e) { Pause(); Timeline.Position -= FrameDuration; }
    private void FrameForward_Click(object sender, RoutedEventArgs e) { Pause(); Timeline.Position += FrameDuration; }
    /// <summary>
    /// Keeps the start at least 50 ms before the end: with the end at 20 s and the playhead at 20
    /// s, the start becomes 19.95 s.
    /// </summary>
    private void SetStart_Click(object sender, RoutedEventArgs e) { RememberUndo(); Timeline.LowerValue = Math.Min(Timeline.Position, Timeline.UpperValue - 0.05); }
    /// <summary>
    /// Keeps the end at least 50 ms after the start: with the start at 10 s and the playhead at 5
    /// s, the end becomes 10.05 s.
    /// </summary>
    private void SetEnd_Click(object sender, RoutedEventArgs e) { RememberUndo(); Timeline.UpperValue = Math.Max(Timeline.Position, Timeline.LowerValue + 0.05); }
    /// <summary>
    /// Restores the full file as the range and rewinds the playhead to 0.
    /// </summary>
    private void ResetRange_Click(object sender, RoutedEventArgs e) { RememberUndo(); Timeline.SetRange(0, Timeline.Maximum, 0, true); SetTimelinePosition(0, true); }

    /// <summary>
    /// Adds the current trim range as a keep segment named after its position in the list. Ranges
    /// shorter than 50 ms are ignored. The new segment is selected, so its selection handler sets
    /// the range to the same bounds.
    /// </summary>
    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        TimeSpan start = TimeSpan.FromSeconds(Timeline.LowerValue);
        TimeSpan end = TimeSpan.FromSeconds(Timeline.UpperValue);
        if (end - start < TimeSpan.FromMilliseconds(50)) return;
        var segment = new MediaSegment { Name = $"{T("Segment")} {_segments.Count + 1}", Start = start, End = end };
        _segments.Add(segment);
        SegmentList.SelectedItem = segment;
        RefreshSegments();
    }

    /// <summary>
    /// Splits the selected segment at the playhead, or the trim range when nothing is selected. The
    /// playhead must be more than 50 ms from both ends. Example: "Segment 2" at index 1 spanning 10
    /// to 30 s, split at 18 s, becomes 2A (10 to 18 s) and 2B (18 to 30 s), with 2B selected.
    /// </summary>
    private void SplitSegment_Click(object sender, RoutedEventArgs e)
    {
        MediaSegment? selected = SegmentList.SelectedItem as MediaSegment;
        TimeSpan start = selected?.Start ?? TimeSpan.FromSeconds(Timeline.LowerValue);
        TimeSpan end = selected?.End ?? TimeSpan.FromSeconds(Timeline.UpperValue);
        TimeSpan split = TimeSpan.FromSeconds(Timeline.Position);
        if (split <= start + TimeSpan.FromMilliseconds(50) || split >= end - TimeSpan.FromMilliseconds(50))
        {
            MessageBox.Show(this, T("Move the playhead inside the selected segment before splitting."), T("Split segment"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RememberUndo();
        // Without a selection the two halves are appended after the existing segments rather than
        // replacing one.
        int index = selected is null ? _segments.Count : _segments.IndexOf(selected);
        if (selected is not null) _segments.RemoveAt(index);
        _segments.Insert(index, new MediaSegment { Name = $"{T("Segment")} {index + 1}A", Start = start, End = split });
        _segments.Insert(index + 1, new MediaSegment { Name = $"{T("Segment")} {index + 1}B", Start = split, End = end });
        // Selecting B runs SegmentList_SelectionChanged, which loads B's bounds into the range and
        // seeks to its start.
        SegmentList.SelectedIndex = index + 1;
        RefreshSegments();
    }

    /// <summary>
    /// Replaces the segments with the gaps between them over the whole file, or with the gaps
    /// around the trim range when the list is empty. Sorting by start and a forward-only cursor
    /// merge overlaps. In a 20 s file, segments 5 to 10 s and 8 to 15 s give 0 to 5 s and 15 to 20
    /// s.
    /// </summary>
    private void InvertSegments_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        IReadOnlyList<MediaSegment> input = _segments.Count > 0
            ? _segments.OrderBy(x => x.Start).ToList()
            : new[] { new MediaSegment { Start = TimeSpan.FromSeconds(Timeline.LowerValue), End = TimeSpan.FromSeconds(Timeline.UpperValue) } };
        var inverted = new List<MediaSegment>();
        TimeSpan cursor = TimeSpan.Zero;
        foreach (MediaSegment keep in input)
        {
            // An overlapping start is pulled up to the cursor, so the gap before it is zero. Gaps
            // under 50 ms are dropped.
            TimeSpan start = keep.Start < cursor ? cursor : keep.Start;
            if (start - cursor >= TimeSpan.FromMilliseconds(50)) inverted.Add(new MediaSegment { Start = cursor, End = start });
            if (keep.End > cursor) cursor = keep.End;
        }
        if (_item.Duration - cursor >= TimeSpan.FromMilliseconds(50)) inverted.Add(new MediaSegment { Start = cursor, End = _item.Duration });
        _segments.Clear();
        // Gaps are renamed in order, since they start unnamed.
        for (int i = 0; i < inverted.Count; i++) { inverted[i].Name = $"{T("Segment")} {i + 1}"; _segments.Add(inverted[i]); }
        SegmentList.SelectedIndex = _segments.Count > 0 ? 0 : -1;
        RefreshSegments();
    }
    /// <summary>
    /// After deletion the item now at the same index is selected, or the new last item if the last
    /// was removed.
    /// </summary>
    private void DeleteSegment_Click(object sender, RoutedEventArgs e)
    {
        if (SegmentList.SelectedItem is not MediaSegment segment) return;
        RememberUndo();
        int index = _segments.IndexOf(segment);
        _segments.Remove(segment);
        // Changing the selection loads that segment's bounds into the timeline.
        SegmentList.SelectedIndex = _segments.Count == 0 ? -1 : Math.Min(index, _segments.Count - 1);
        RefreshSegments();
    }
    private void MoveSegmentUp_Click(object sender, RoutedEventArgs e) => MoveSegment(-1);
    private void MoveSegmentDown_Click(object sender, RoutedEventArgs e) => MoveSegment(1);
    /// <summary>
    /// Moves the selected segment one place. A clamped target equal to the source, such as the
    /// first row moved up, returns before recording undo.
    /// </summary>
    private void MoveSegment(int offset)
    {
        if (SegmentList.SelectedItem is not MediaSegment segment) return;
        int from = _segments.IndexOf(segment);
        int to = Math.Clamp(from + offset, 0, _segments.Count - 1);
        if (from == to) return;
        RememberUndo();
        _segments.Move(from, to);
        SegmentList.SelectedItem = segment;
        RefreshSegments();
    }

    /// <summary>
    /// Shows the selected segment's bounds as the trim range and seeks to its start. Moving the
    /// handles afterwards does not change the stored segment.
    /// </summary>
    private void SegmentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SegmentList.SelectedItem is not MediaSegment segment) return;
        Timeline.SetRange(segment.Start.TotalSeconds, segment.End.TotalSeconds, segment.Start.TotalSeconds, true);
        SetTimelinePosition(segment.Start.TotalSeconds, true);
    }

    /// <summary>
    /// Items.Refresh redraws rows after in-place changes. The summary counts the segments and adds
    /// up their Duration values.
    /// </summary>
    private void RefreshSegments()
    {
        SegmentList.Items.Refresh();
        RangeSummaryText.Text = _segments.Count == 0
            ? T("No segment list — the selected range will be exported")
            : T("{0} keep segment(s) — {1} total", _segments.Count, FormatTime(TimeSpan.FromTicks(_segments.Sum(x => x.Duration.Ticks))));
    }

    /// <summary>
    /// Parses the start and end boxes when focus leaves them. A blank start means 0 and a blank end
    /// means the full duration. An end up to 250 ms past the duration is accepted and clamped to
    /// the timeline maximum.
    /// </summary>
    private void TimeText_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            TimeSpan start = ParseOptionalTime(StartText.Text, "start") ?? TimeSpan.Zero;
            TimeSpan end = ParseOptionalTime(EndText.Text, "end") ?? _item.Duration;
            // Negative starts, an end at or before the start, or an end too far past the duration
            // raise the message below. UpdateTimelineText then rewrites the boxes from the
            // unchanged timeline.
            if (start < TimeSpan.Zero || end <= start || end > _item.Duration + TimeSpan.FromMilliseconds(250))
                throw new InvalidOperationException(T("The trim range is outside this media file."));
            Timeline.SetRange(start.TotalSeconds, Math.Min(end.TotalSeconds, Timeline.Maximum), Timeline.Position, true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Trim range"), MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateTimelineText();
        }
    }

    /// <summary>
    /// Cycles through the four rotation tags in clockwise order, wrapping from 270 back to None.
    /// </summary>
    private void Rotate_Click(object sender, RoutedEventArgs e)
    {
        string[] values = { "None", "Clockwise90", "Clockwise180", "Clockwise270" };
        string current = (RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
        // An unrecognised current tag gives IndexOf -1, so the next value is None.
        string next = values[(Array.IndexOf(values, current) + 1) % values.Length];
        RotationCombo.SelectedItem = RotationCombo.Items.OfType<ComboBoxItem>().First(x => string.Equals(x.Tag?.ToString(), next, StringComparison.Ordinal));
    }

    /// <summary>
    /// Ctrl+Z and Ctrl+Y are handled here in preview, before any control, so they drive the
    /// dialog's own undo even inside text boxes.
    /// </summary>
    private void EditMediaDialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z) { Undo_Click(sender, e); e.Handled = true; return; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y) { Redo_Click(sender, e); e.Handled = true; return; }
        // Other keys typed into a text box record an undo point before the key changes the text.
        if (Keyboard.FocusedElement is TextBox && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            RememberUndo();
        // In crop mode Enter keeps the fields and Escape restores the values from entry. The
        // return disables every other shortcut while cropping.
        if (_cropModeActive)
        {
            if (e.Key == Key.Enter)
            {
                ExitCropMode(keepSelection: true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ExitCropMode(keepSelection: false);
                e.Handled = true;
            }
            return;
        }
        // Single-key shortcuts are skipped while a text box has focus, so those keys type
        // normally. Delete is also skipped inside the chapter grid, so it does not remove a
        // segment there.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox) { PlayPause_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Left && Keyboard.FocusedElement is not TextBox) { StepBack_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Right && Keyboard.FocusedElement is not TextBox) { StepForward_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.I && Keyboard.FocusedElement is not TextBox) { SetStart_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.O && Keyboard.FocusedElement is not TextBox) { SetEnd_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.S && Keyboard.FocusedElement is not TextBox) { AddSegment_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox && !ChapterGrid.IsKeyboardFocusWithin) { DeleteSegment_Click(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// Records an undo point when a press lands inside a button, check box, combo, slider, text box
    /// or grid cell. The control is found by walking the visual tree up from the element hit.
    /// </summary>
    private void EditorControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_restoringEditorState) return;
        if (e.OriginalSource is not DependencyObject source) return;
        if (FindAncestor<Button>(source) is not null || FindAncestor<CheckBox>(source) is not null || FindAncestor<ComboBox>(source) is not null || FindAncestor<Slider>(source) is not null || FindAncestor<TextBox>(source) is not null || FindAncestor<DataGridCell>(source) is not null) RememberUndo();
    }

    /// <summary>
    /// Pushes the current state as an undo point unless it equals the top, resets the change
    /// baseline and clears redo.
    /// </summary>
    private void RememberUndo()
    {
        if (_restoringEditorState) return;
        // At 100 entries the stack is rebuilt from its 99 newest. A Stack enumerates top first, so
        // Take(99) gets the newest and Reverse restores push order, which drops the oldest entry.
        if (_undoStates.Count >= 100)
        {
            var kept = _undoStates.Take(99).Reverse().ToArray();
            _undoStates.Clear();
            foreach (var state in kept) _undoStates.Push(state);
        }
        var current = CaptureEditorState();
        if (_undoStates.Count == 0 || !EditorStateEquals(_undoStates.Peek(), current)) _undoStates.Push(current);
        _lastObservedState = current;
        _redoStates.Clear();
        UpdateUndoButtons();
    }

    /// <summary>
    /// Each routed change funnels into ObserveEditorChange. Selection changes count only from combo
    /// boxes, because the segment list, tabs and grid raise the same routed event.
    /// </summary>
    private void EditorValue_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => ObserveEditorChange();
    private void EditorToggle_Changed(object sender, RoutedEventArgs e) => ObserveEditorChange();
    private void EditorSelection_Changed(object sender, SelectionChangedEventArgs e) { if (e.OriginalSource is ComboBox) ObserveEditorChange(); }
    private void EditorText_Changed(object sender, TextChangedEventArgs e) => ObserveEditorChange();

    // Some buttons also run code after the default RoutedEventArgs
    // parameter overload has returned.  Observe one dispatcher turn later
    // so success, failure and user-cancelled Browse/Studio/Extractor flows
    // all enter the same undo history.
    private void EditorButton_Click(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(ObserveEditorChange, DispatcherPriority.DataBind);

    /// <summary>
    /// Compares a fresh snapshot with the last one seen. If they differ, the old baseline goes onto
    /// the undo stack and the fresh snapshot becomes the baseline.
    /// </summary>
    private void ObserveEditorChange()
    {
        if (_restoringEditorState || _lastObservedState is null || !IsInitialized) return;
        var current = CaptureEditorState();
        if (EditorStateEquals(_lastObservedState, current)) return;
        // The old baseline is skipped when it already sits on top, for example after a mouse-down
        // RememberUndo pushed the same state, so one edit does not add two steps.
        if (_undoStates.Count == 0 || !EditorStateEquals(_undoStates.Peek(), _lastObservedState)) _undoStates.Push(_lastObservedState);
        _redoStates.Clear();
        _lastObservedState = current;
        UpdateUndoButtons();
    }

    private static bool EditorStateEquals(EditorState left, EditorState right)
    {
        // All snapshot properties are scalar/immutable, so serialisation is
        // value based and detects list/ComboBox/slider mutations reliably.
        return string.Equals(
            JsonSerializer.Serialize(left),
            JsonSerializer.Serialize(right),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Saves the current state for redo, then restores the popped one. RestoreEditorState resets
    /// the baseline, so its own control writes are not recorded.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_undoStates.Count == 0) return;
        _redoStates.Push(CaptureEditorState());
        RestoreEditorState(_undoStates.Pop());
        UpdateUndoButtons();
    }

    /// <summary>
    /// Mirror of Undo: the current state goes to the undo stack before the redo state is restored.
    /// </summary>
    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (_redoStates.Count == 0) return;
        _undoStates.Push(CaptureEditorState());
        RestoreEditorState(_redoStates.Pop());
        UpdateUndoButtons();
    }

    /// <summary>
    /// Besides enabling the buttons, the automation names report the step counts to screen readers.
    /// </summary>
    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = _undoStates.Count > 0;
        RedoButton.IsEnabled = _redoStates.Count > 0;
        AutomationProperties.SetName(UndoButton, T("Undo last edit; {0} step(s) available", _undoStates.Count));
        AutomationProperties.SetName(RedoButton, T("Redo edit; {0} step(s) available", _redoStates.Count));
    }

    /// <summary>
    /// Reads the live controls and the private subtitle and watermark fields. Crop is kept as text,
    /// and the playhead is left out, so moving it alone never counts as an edit.
    /// </summary>
    private EditorState CaptureEditorState() => new()
    {
        Lower = Timeline.LowerValue,
        Upper = Timeline.UpperValue,
        Rotation = (RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None",
        CropLeft = CropLeftText.Text,
        CropTop = CropTopText.Text,
        CropRight = CropRightText.Text,
        CropBottom = CropBottomText.Text,
        BurnSubtitles = BurnSubtitleCheck.IsChecked == true,
        SubtitlePath = SubtitleText.Text,
        SubtitleLanguage = _subtitleLanguage,
        SubtitleTitle = _subtitleTitle,
        SubtitleDefault = _subtitleDefault,
        SubtitleForced = _subtitleForced,
        NormalizeAudio = NormalizeAudioCheck.IsChecked == true,
        AudioGain = AudioGainSlider.Value,
        AudioNoiseReduction = AudioNoiseReductionCheck.IsChecked == true,
        AudioCompressor = AudioCompressorCheck.IsChecked == true,
        Deinterlace = DeinterlaceCheck.IsChecked == true,
        Detelecine = DetelecineCheck.IsChecked == true,
        Denoise = ParseEffectStrength(DenoiseCombo),
        Deband = ParseEffectStrength(DebandCombo),
        Sharpen = ParseEffectStrength(SharpenCombo),
        Brightness = BrightnessSlider.Value,
        Contrast = ContrastSlider.Value,
        Saturation = SaturationSlider.Value,
        Gamma = GammaSlider.Value,
        Hue = HueSlider.Value,
        FadeIn = FadeInSlider.Value,
        FadeOut = FadeOutSlider.Value,
        Grayscale = GrayscaleCheck.IsChecked == true,
        WatermarkEnabled = EnableWatermarkCheck.IsChecked == true,
        WatermarkPath = _watermarkPath,
        WatermarkPlacement = _watermarkPlacement,
        WatermarkX = _watermarkX,
        WatermarkY = _watermarkY,
        WatermarkSize = WatermarkSizeSlider.Value,
        WatermarkOpacity = WatermarkOpacitySlider.Value,
        Segments = _segments.Select(segment => new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End }).ToArray(),
        Chapters = _chapters.Select(chapter => chapter.Clone()).ToArray()
    };

    /// <summary>
    /// Writes every snapshot value back with recording suppressed, then redraws the segments,
    /// timeline text, watermark and crop views that depend on them.
    /// </summary>
    private void RestoreEditorState(EditorState state)
    {
        _restoringEditorState = true;
        try
        {
            // The playhead is kept but clamped into the restored range: with a range of 10 to 20 s
            // and the playhead at 25 s, it moves to 20 s.
            Timeline.SetRange(state.Lower, state.Upper, Math.Clamp(Timeline.Position, state.Lower, state.Upper), true);
            SelectComboByTag(RotationCombo, state.Rotation);
            CropLeftText.Text = state.CropLeft;
            CropTopText.Text = state.CropTop;
            CropRightText.Text = state.CropRight;
            CropBottomText.Text = state.CropBottom;
            BurnSubtitleCheck.IsChecked = state.BurnSubtitles;
            SubtitleText.Text = state.SubtitlePath;
            _subtitleLanguage = state.SubtitleLanguage;
            _subtitleTitle = state.SubtitleTitle;
            _subtitleDefault = state.SubtitleDefault;
            _subtitleForced = state.SubtitleForced;
            NormalizeAudioCheck.IsChecked = state.NormalizeAudio;
            AudioGainSlider.Value = state.AudioGain;
            AudioNoiseReductionCheck.IsChecked = state.AudioNoiseReduction;
            AudioCompressorCheck.IsChecked = state.AudioCompressor;
            DeinterlaceCheck.IsChecked = state.Deinterlace;
            DetelecineCheck.IsChecked = state.Detelecine;
            SelectComboByTag(DenoiseCombo, state.Denoise.ToString(CultureInfo.InvariantCulture));
            SelectComboByTag(DebandCombo, state.Deband.ToString(CultureInfo.InvariantCulture));
            SelectComboByTag(SharpenCombo, state.Sharpen.ToString(CultureInfo.InvariantCulture));
            BrightnessSlider.Value = state.Brightness;
            ContrastSlider.Value = state.Contrast;
            SaturationSlider.Value = state.Saturation;
            GammaSlider.Value = state.Gamma;
            HueSlider.Value = state.Hue;
            FadeInSlider.Value = state.FadeIn;
            FadeOutSlider.Value = state.FadeOut;
            GrayscaleCheck.IsChecked = state.Grayscale;
            _watermarkPath = state.WatermarkPath;
            _watermarkPlacement = state.WatermarkPlacement;
            _watermarkX = state.WatermarkX;
            _watermarkY = state.WatermarkY;
            WatermarkPathText.Text = state.WatermarkPath ?? string.Empty;
            WatermarkSizeSlider.Value = state.WatermarkSize;
            WatermarkOpacitySlider.Value = state.WatermarkOpacity;
            EnableWatermarkCheck.IsChecked = state.WatermarkEnabled;
            SelectWatermarkPlacement(state.WatermarkPlacement);
            // The watermark image is reloaded only if its file still exists; otherwise the preview
            // image is cleared and the overlay stays hidden.
            if (!string.IsNullOrWhiteSpace(state.WatermarkPath) && File.Exists(state.WatermarkPath)) LoadWatermarkPreview(state.WatermarkPath);
            else WatermarkPreviewImage.Source = null;
            _segments.Clear();
            foreach (MediaSegment segment in state.Segments) _segments.Add(new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End });
            _chapters.Clear();
            foreach (MediaChapter chapter in state.Chapters) _chapters.Add(chapter.Clone());
            RefreshSegments();
            UpdateTimelineText();
            UpdateWatermarkPreview();
            UpdateCropSelectionFromFields(showErrors: false);
            if (_cropModeActive) UpdateCropOverlay();
        }
        finally
        {
            _restoringEditorState = false;
            // Capturing after the flag is cleared makes the baseline what the controls actually
            // hold, including any value a slider coerced.
            _lastObservedState = CaptureEditorState();
        }
    }

    /// <summary>
    /// Returns the element itself or its nearest visual parent of type T, or null when the root is
    /// reached without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? value) where T : DependencyObject
    {
        while (value is not null)
        {
            if (value is T found) return found;
            value = VisualTreeHelper.GetParent(value);
        }
        return null;
    }

    /// <summary>
    /// The chosen file is loaded before any field changes, so a non-PNG or unreadable choice shows
    /// the error and keeps the previous watermark.
    /// </summary>
    private void BrowseWatermark_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = T("Choose PNG watermark"),
            Filter = T("PNG image") + "|*.png|" + T("All files") + "|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            LoadWatermarkPreview(dialog.FileName);
            _watermarkPath = dialog.FileName;
            WatermarkPathText.Text = dialog.FileName;
            EnableWatermarkCheck.IsChecked = true;
            UpdateWatermarkPreview();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, T("Watermark"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Clears the image and hides the overlay. Placement, position, size and opacity stay, so a new
    /// image reappears where the old one was.
    /// </summary>
    private void RemoveWatermark_Click(object sender, RoutedEventArgs e)
    {
        _watermarkPath = null;
        WatermarkPathText.Clear();
        WatermarkPreviewImage.Source = null;
        EnableWatermarkCheck.IsChecked = false;
        WatermarkDragContainer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Preset placements set X and Y to 0.02, 0.5 or 0.98 of the free space. Custom, which dragging
    /// sets, matches no case and keeps the current position.
    /// </summary>
    private void WatermarkPosition_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_watermarkControlsReady || _suppressWatermarkPositionChange || WatermarkPositionCombo.SelectedItem is not ComboBoxItem item
            || !Enum.TryParse(item.Tag?.ToString(), out WatermarkPlacement placement)) return;
        _watermarkPlacement = placement;
        switch (placement)
        {
            case WatermarkPlacement.TopLeft: _watermarkX = .02; _watermarkY = .02; break;
            case WatermarkPlacement.TopRight: _watermarkX = .98; _watermarkY = .02; break;
            case WatermarkPlacement.Center: _watermarkX = .5; _watermarkY = .5; break;
            case WatermarkPlacement.BottomLeft: _watermarkX = .02; _watermarkY = .98; break;
            case WatermarkPlacement.BottomRight: _watermarkX = .98; _watermarkY = .98; break;
        }
        UpdateWatermarkPreview();
    }

    /// <summary>
    /// Selects the combo entry for a placement with the handler's position reset suppressed. An
    /// unknown placement falls back to the first entry.
    /// </summary>
    private void SelectWatermarkPlacement(WatermarkPlacement placement)
    {
        _suppressWatermarkPositionChange = true;
        WatermarkPositionCombo.SelectedItem = WatermarkPositionCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), placement.ToString(), StringComparison.Ordinal));
        WatermarkPositionCombo.SelectedIndex = Math.Max(0, WatermarkPositionCombo.SelectedIndex);
        _suppressWatermarkPositionChange = false;
    }

    private void WatermarkSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (!_watermarkControlsReady) return;
        UpdateWatermarkPreview();
    }

    /// <summary>
    /// Overlay positions are in viewport units, so a resize recomputes the watermark box from its
    /// normalised position and the crop rectangle from the fields.
    /// </summary>
    private void PreviewViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_watermarkControlsReady) UpdateWatermarkPreview();
        if (_cropModeActive)
        {
            UpdateCropSelectionFromFields(showErrors: false);
            UpdateCropOverlay();
        }
    }

    private void CropSelect_Click(object sender, RoutedEventArgs e)
    {
        if (_cropModeActive) ExitCropMode(keepSelection: true);
        else EnterCropMode(showErrors: true);
    }

    /// <summary>
    /// Returns whether crop mode is active afterwards. It checks dimensions and field values, saves
    /// the fields for Escape, pauses playback and shows the crop canvas.
    /// </summary>
    private bool EnterCropMode(bool showErrors)
    {
        if (_cropModeActive) return true;
        if (!_item.HasVideo || _item.Width <= 1 || _item.Height <= 1)
        {
            if (showErrors) MessageBox.Show(this, T("Crop selection requires a video with known dimensions."), T("Crop selection"), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // Invalid field text keeps crop mode off. Errors are shown only when the request came from
        // the crop button.
        if (!TryReadCropValues(out _cropBeforeMode, showErrors)) return false;
        Pause();
        EditTabs.SelectedIndex = 0;
        _cropModeActive = true;
        CropCanvas.Visibility = Visibility.Visible;
        // The watermark canvas stops taking hits, so presses reach the crop canvas.
        WatermarkCanvas.IsHitTestVisible = false;
        UpdateCropModeButton();
        UpdateCropSelectionFromFields(showErrors: false);
        UpdateCropOverlay();
        return true;
    }

    /// <summary>
    /// Zero on every side selects the whole source frame.
    /// </summary>
    private void ResetCrop_Click(object sender, RoutedEventArgs e)
    {
        SetCropFields((0, 0, 0, 0));
        UpdateCropSelectionFromFields(showErrors: false);
        if (_cropModeActive) UpdateCropOverlay();
    }

    /// <summary>
    /// Invalid text shows a message and leaves the selection unchanged.
    /// </summary>
    private void CropText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (UpdateCropSelectionFromFields(showErrors: true) && _cropModeActive) UpdateCropOverlay();
    }

    /// <summary>
    /// Focusing a crop field enters crop mode without error messages; invalid fields just keep the
    /// mode off.
    /// </summary>
    private void CropPrecisionControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_cropControlsReady) EnterCropMode(showErrors: false);
    }

    /// <summary>
    /// Picking an aspect ratio enters crop mode if needed and shrinks the selection to the largest
    /// centred rectangle of that ratio inside it. The result then goes through the fields, so it
    /// snaps to even source pixels. An unconstrained choice returns before changing anything.
    /// </summary>
    private void CropAspectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_cropControlsReady || !_item.HasVideo) return;
        if (!EnterCropMode(showErrors: false)) return;
        double? aspect = GetSelectedCropAspect();
        if (aspect is null) return;
        if (!UpdateCropSelectionFromFields(showErrors: false)) return;
        Rect frame = GetSourceVideoRenderRect();
        if (frame.IsEmpty) return;
        // Example: a 320×180 selection with 1:1 becomes 180×180, moved 70 units right to stay
        // centred.
        _cropSelection = FitCenteredAspect(_cropSelection, aspect.Value);
        SetCropFields(CalculateCropEdges(
            frame, _cropSelection, _item.Width, _item.Height));
        UpdateCropSelectionFromFields(showErrors: false);
        if (_cropModeActive) UpdateCropOverlay();
    }

    /// <summary>
    /// Releases any capture from an unfinished drag, hides the canvas, lets the watermark take hits
    /// again and rebuilds the selection from the fields.
    /// </summary>
    private void ExitCropMode(bool keepSelection)
    {
        if (!_cropModeActive) return;
        // Escape passes false and restores the values saved on entry; Enter and the Done button
        // keep the current fields.
        if (!keepSelection) SetCropFields(_cropBeforeMode);
        if (_isDraggingCrop) CropCanvas.ReleaseMouseCapture();
        _isDraggingCrop = false;
        _cropDragMode = CropDragMode.None;
        _cropModeActive = false;
        CropCanvas.Visibility = Visibility.Collapsed;
        WatermarkCanvas.IsHitTestVisible = true;
        UpdateCropModeButton();
        UpdateCropSelectionFromFields(showErrors: false);
        UpdateWatermarkPreview();
    }

    private void UpdateCropModeButton()
    {
        if (_cropModeActive) CropSelectButton.Style = (Style)FindResource("PrimaryButton");
        else CropSelectButton.ClearValue(StyleProperty);
        CropSelectButton.Content = T(_cropModeActive ? "Done cropping" : "Start visual crop");
        IconAssist.SetName(CropSelectButton, _cropModeActive ? "check" : "crop");
    }

    /// <summary>
    /// Maps source-pixel crop edges into the letterboxed source rectangle. Example: a 1920×1080
    /// source drawn 960 wide from x 20, with 192 cut on each side, starts at 20 + 192 × 0.5 = 116
    /// and is (1728 − 192) × 0.5 = 768 wide.
    /// </summary>
    private bool UpdateCropSelectionFromFields(bool showErrors)
    {
        if (!TryReadCropValues(out var crop, showErrors)) return false;
        Rect frame = GetSourceVideoRenderRect();
        if (frame.IsEmpty) return false;
        // Crop is always measured on the unrotated, non-flipped source.
        int sourceRight = _item.Width - crop.right;
        int sourceBottom = _item.Height - crop.bottom;
        // Width and height are floored at 1 unit, so a valid crop never yields an empty rectangle.
        _cropSelection = new Rect(
            frame.Left + crop.left * frame.Width / _item.Width,
            frame.Top + crop.top * frame.Height / _item.Height,
            Math.Max(1, (sourceRight - crop.left) * frame.Width / _item.Width),
            Math.Max(1, (sourceBottom - crop.top) * frame.Height / _item.Height));
        UpdateCropDimensionText(crop);
        return true;
    }

    /// <summary>
    /// Fields must be non-negative whole numbers that leave at least 2 pixels each way. On a
    /// 1920-wide source, left plus right of 1918 passes and 1919 fails. On failure the item's saved
    /// crop comes back with false.
    /// </summary>
    private bool TryReadCropValues(out (int left, int top, int right, int bottom) crop, bool showErrors)
    {
        try
        {
            crop = (ParseCrop(CropLeftText.Text, "left"), ParseCrop(CropTopText.Text, "top"), ParseCrop(CropRightText.Text, "right"), ParseCrop(CropBottomText.Text, "bottom"));
            // Dimension checks run only for known sizes, so an item with width 0 accepts any
            // non-negative crop here.
            if (_item.Width > 0 && crop.left + crop.right >= _item.Width - 1) throw new InvalidOperationException(T("Horizontal crop removes the entire image."));
            if (_item.Height > 0 && crop.top + crop.bottom >= _item.Height - 1) throw new InvalidOperationException(T("Vertical crop removes the entire image."));
            return true;
        }
        catch (Exception ex)
        {
            crop = (_item.CropLeft, _item.CropTop, _item.CropRight, _item.CropBottom);
            if (showErrors) MessageBox.Show(this, ex.Message, T("Crop selection"), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }

    /// <summary>
    /// Each text write raises TextChanged, which the window-level handler records as an editor
    /// change.
    /// </summary>
    private void SetCropFields((int left, int top, int right, int bottom) crop)
    {
        CropLeftText.Text = crop.left.ToString(CultureInfo.InvariantCulture);
        CropTopText.Text = crop.top.ToString(CultureInfo.InvariantCulture);
        CropRightText.Text = crop.right.ToString(CultureInfo.InvariantCulture);
        CropBottomText.Text = crop.bottom.ToString(CultureInfo.InvariantCulture);
        UpdateCropDimensionText(crop);
    }

    /// <summary>
    /// Shown size is the source minus both cuts, floored at 0, e.g. 1920 − 192 − 192 gives 1536.
    /// </summary>
    private void UpdateCropDimensionText((int left, int top, int right, int bottom) crop)
    {
        int visibleWidth = Math.Max(0, _item.Width - crop.left - crop.right);
        int visibleHeight = Math.Max(0, _item.Height - crop.top - crop.bottom);
        CropDimensionText.Text = T("Keep {0} × {1} px", visibleWidth, visibleHeight);
    }

    /// <summary>
    /// Records an undo point, then pins the start point and rectangle. Every move is computed from
    /// these originals rather than the previous move.
    /// </summary>
    private void CropCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_cropModeActive) return;
        RememberUndo();
        Rect frame = GetSourceVideoRenderRect();
        if (frame.IsEmpty) return;
        Point point = ClampPoint(e.GetPosition(CropCanvas), frame);
        _cropDragStart = point;
        _cropDragStartRect = _cropSelection;
        // Which handle is grabbed depends on where the press lands on the current selection;
        // outside it a new rectangle is drawn.
        _cropDragMode = HitTestCropMode(point, _cropSelection);
        if (_cropDragMode == CropDragMode.None) _cropDragMode = CropDragMode.New;
        _isDraggingCrop = CropCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Without an active drag only the cursor changes, showing what a press would do at that point.
    /// </summary>
    private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_cropModeActive) return;
        Rect frame = GetSourceVideoRenderRect();
        if (frame.IsEmpty) return;
        Point point = ClampPoint(e.GetPosition(CropCanvas), frame);
        // A release that happened outside the window leaves the button up, so this branch also
        // ends stray drags visually.
        if (!_isDraggingCrop || e.LeftButton != MouseButtonState.Pressed)
        {
            CropCanvas.Cursor = CursorForCropMode(HitTestCropMode(point, _cropSelection));
            return;
        }
        Rect next = _cropDragStartRect;
        if (_cropDragMode == CropDragMode.New)
        {
            double? aspect = GetSelectedCropAspect();
            next = aspect is null
                ? NormalizeRect(_cropDragStart, point)
                : DrawAspectRect(_cropDragStart, point, frame, aspect.Value);
        }
        else if (_cropDragMode == CropDragMode.Move)
        {
            // Move clamps the top-left so the whole rectangle stays inside the frame: a 100-wide
            // box in a frame spanning 20 to 980 can start no further right than 880.
            double left = Math.Clamp(_cropDragStartRect.Left + (point.X - _cropDragStart.X), frame.Left, frame.Right - _cropDragStartRect.Width);
            double top = Math.Clamp(_cropDragStartRect.Top + (point.Y - _cropDragStart.Y), frame.Top, frame.Bottom - _cropDragStartRect.Height);
            next = new Rect(left, top, _cropDragStartRect.Width, _cropDragStartRect.Height);
        }
        else
        {
            double left = _cropDragStartRect.Left;
            double right = _cropDragStartRect.Right;
            double top = _cropDragStartRect.Top;
            double bottom = _cropDragStartRect.Bottom;
            // Dragged edges stop 14 units short of the opposite side, and the result is clipped to
            // the frame.
            if (_cropDragMode is CropDragMode.Left or CropDragMode.TopLeft or CropDragMode.BottomLeft) left = Math.Min(point.X, right - 14);
            if (_cropDragMode is CropDragMode.Right or CropDragMode.TopRight or CropDragMode.BottomRight) right = Math.Max(point.X, left + 14);
            if (_cropDragMode is CropDragMode.Top or CropDragMode.TopLeft or CropDragMode.TopRight) top = Math.Min(point.Y, bottom - 14);
            if (_cropDragMode is CropDragMode.Bottom or CropDragMode.BottomLeft or CropDragMode.BottomRight) bottom = Math.Max(point.Y, top + 14);
            next = new Rect(Math.Max(frame.Left, left), Math.Max(frame.Top, top), Math.Min(frame.Right, right) - Math.Max(frame.Left, left), Math.Min(frame.Bottom, bottom) - Math.Max(frame.Top, top));
        }
        // Moves that would leave a rectangle under 14×14 are ignored, so the last valid selection
        // stays.
        if (next.Width >= 14 && next.Height >= 14)
        {
            _cropSelection = next;
            // The fields update live and snap to even pixels, but the overlay keeps the unsnapped
            // rectangle until release.
            SetCropFields(CalculateCropEdges(
                frame, next, _item.Width, _item.Height));
            UpdateCropOverlay();
        }
        e.Handled = true;
    }

    /// <summary>
    /// A drag that never produced a valid rectangle falls back to the starting one. The final
    /// rectangle is snapped through the fields and rebuilt from them, so the overlay matches whole
    /// even pixels.
    /// </summary>
    private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingCrop) return;
        _isDraggingCrop = false;
        CropCanvas.ReleaseMouseCapture();
        if (_cropSelection.Width < 14 || _cropSelection.Height < 14) _cropSelection = _cropDragStartRect;
        Rect frame = GetSourceVideoRenderRect();
        if (!frame.IsEmpty)
        {
            SetCropFields(CalculateCropEdges(
                frame, _cropSelection, _item.Width, _item.Height));
            UpdateCropSelectionFromFields(showErrors: false);
            UpdateCropOverlay();
        }
        _cropDragMode = CropDragMode.None;
        e.Handled = true;
    }

    /// <summary>
    /// Clips the selection to the frame, using the whole frame if nothing overlaps. The top and
    /// bottom shades span the full canvas width; the left and right shades cover only the
    /// selection's height.
    /// </summary>
    private void UpdateCropOverlay()
    {
        if (!_cropModeActive) return;
        Rect frame = GetSourceVideoRenderRect();
        if (frame.IsEmpty) return;
        // Rect.Intersect changes the struct in place and leaves it Empty when there is no overlap.
        _cropSelection.Intersect(frame);
        if (_cropSelection.IsEmpty) _cropSelection = frame;
        double width = CropCanvas.ActualWidth, height = CropCanvas.ActualHeight;
        SetCanvasRect(CropSelectionBorder, _cropSelection.Left, _cropSelection.Top, _cropSelection.Width, _cropSelection.Height);
        SetCanvasRect(CropShadeTop, 0, 0, width, _cropSelection.Top);
        SetCanvasRect(CropShadeBottom, 0, _cropSelection.Bottom, width, Math.Max(0, height - _cropSelection.Bottom));
        SetCanvasRect(CropShadeLeft, 0, _cropSelection.Top, _cropSelection.Left, _cropSelection.Height);
        SetCanvasRect(CropShadeRight, _cropSelection.Right, _cropSelection.Top, Math.Max(0, width - _cropSelection.Right), _cropSelection.Height);
        PositionCropHandle(CropHandleTopLeft, _cropSelection.Left, _cropSelection.Top);
        PositionCropHandle(CropHandleTopRight, _cropSelection.Right, _cropSelection.Top);
        PositionCropHandle(CropHandleBottomLeft, _cropSelection.Left, _cropSelection.Bottom);
        PositionCropHandle(CropHandleBottomRight, _cropSelection.Right, _cropSelection.Bottom);
        double instructionWidth = CropInstructionBadge.ActualWidth > 1 ? CropInstructionBadge.ActualWidth : 360;
        Canvas.SetLeft(CropInstructionBadge, Math.Clamp((width - instructionWidth) / 2, 8, Math.Max(8, width - instructionWidth - 8)));
        Canvas.SetTop(CropInstructionBadge, 10);
        double badgeWidth = CropDimensionBadge.ActualWidth > 1 ? CropDimensionBadge.ActualWidth : 130;
        Canvas.SetLeft(CropDimensionBadge, Math.Clamp(_cropSelection.Left, 4, Math.Max(4, width - badgeWidth - 4)));
        // The size badge sits 7 units below the selection, or 29 above it when below would come
        // within 28 of the canvas bottom. The 360 and 130 widths are used before the badges are
        // measured.
        Canvas.SetTop(CropDimensionBadge, _cropSelection.Bottom + 7 < height - 28 ? _cropSelection.Bottom + 7 : Math.Max(4, _cropSelection.Top - 29));
    }

    /// <summary>
    /// Uniform fit of the full, uncropped source in the viewport. A 1920×1080 source in a 1000×700
    /// viewport scales by 0.5208 to 1000×562.5 at offset (0, 68.75). Unknown sizes use 16:9.
    /// </summary>
    private Rect GetSourceVideoRenderRect()
    {
        double containerWidth = PreviewViewport.ActualWidth, containerHeight = PreviewViewport.ActualHeight;
        if (containerWidth <= 1 || containerHeight <= 1) return Rect.Empty;
        int sourceWidth = _item.Width > 1 ? _item.Width : 16;
        int sourceHeight = _item.Height > 1 ? _item.Height : 9;
        double scale = Math.Min(containerWidth / sourceWidth, containerHeight / sourceHeight);
        double width = sourceWidth * scale, height = sourceHeight * scale;
        return new Rect((containerWidth - width) / 2, (containerHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Inverse of the field-to-rectangle mapping: selection edges become source pixels rounded to
    /// even numbers, and the cut from each side is returned. On a 1920 source drawn 960 wide from
    /// 0, a selection from 101 to 701 gives left 202 and right 1920 − 1402 = 518.
    /// </summary>
    internal static (int left, int top, int right, int bottom) CalculateCropEdges(Rect frame, Rect selection, int sourceWidth, int sourceHeight)
    {
        if (frame.IsEmpty || sourceWidth < 2 || sourceHeight < 2) return (0, 0, 0, 0);
        selection.Intersect(frame);
        if (selection.IsEmpty) return (0, 0, 0, 0);
        int left = SnapEven((selection.Left - frame.Left) / frame.Width * sourceWidth, 0, Math.Max(0, sourceWidth - 2));
        // The right and bottom edges stay at least 2 pixels past left and top, and within the
        // largest even size: a 1081-high source caps the bottom at 1080.
        int right = SnapEven((selection.Right - frame.Left) / frame.Width * sourceWidth, left + 2, sourceWidth / 2 * 2);
        int top = SnapEven((selection.Top - frame.Top) / frame.Height * sourceHeight, 0, Math.Max(0, sourceHeight - 2));
        int bottom = SnapEven((selection.Bottom - frame.Top) / frame.Height * sourceHeight, top + 2, sourceHeight / 2 * 2);
        return (left, top, Math.Max(0, sourceWidth - right), Math.Max(0, sourceHeight - bottom));
    }

    /// <summary>
    /// Rounds to the nearest even integer, halves away from zero, so 203 becomes 204 and 201
    /// becomes 202. Raising the maximum to the minimum keeps Math.Clamp from throwing when the
    /// bounds cross.
    /// </summary>
    private static int SnapEven(double value, int minimum, int maximum)
    {
        maximum = Math.Max(minimum, maximum);
        return Math.Clamp((int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2, minimum, maximum);
    }

    private static Point ClampPoint(Point point, Rect frame) =>
        new(Math.Clamp(point.X, frame.Left, frame.Right), Math.Clamp(point.Y, frame.Top, frame.Bottom));

    private static Rect NormalizeRect(Point a, Point b) => new(new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    /// <summary>
    /// Maps the combo's tag to width over height. An original tag on an item without dimensions, or
    /// any other tag, gives null, which means an unconstrained rectangle.
    /// </summary>
    private double? GetSelectedCropAspect() => (CropAspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
    {
        "original" when _item.Width > 0 && _item.Height > 0 => (double)_item.Width / _item.Height,
        "16:9" => 16.0 / 9.0,
        "4:3" => 4.0 / 3.0,
        "1:1" => 1.0,
        "9:16" => 9.0 / 16.0,
        _ => null
    };

    /// <summary>
    /// Tries the full width first and uses the full height when that is too tall. 400×300 bounds at
    /// 16:9 keep width 400 and height 225, placed 37.5 down.
    /// </summary>
    private static Rect FitCenteredAspect(Rect bounds, double aspect)
    {
        if (bounds.IsEmpty || aspect <= 0) return bounds;
        double width = bounds.Width;
        double height = width / aspect;
        if (height > bounds.Height)
        {
            height = bounds.Height;
            width = height * aspect;
        }
        return new Rect(
            bounds.Left + (bounds.Width - width) / 2,
            bounds.Top + (bounds.Height - height) / 2,
            width,
            height);
    }

    // Keep aspect ratio while dragging from the anchor corner.  The dominant
    // drag axis sets the size; the frame bounds then reduce both dimensions
    // proportionally.
    private static Rect DrawAspectRect(Point anchor, Point point, Rect frame, double aspect)
    {
        double directionX = point.X >= anchor.X ? 1 : -1;
        double directionY = point.Y >= anchor.Y ? 1 : -1;
        double width = Math.Abs(point.X - anchor.X);
        double height = Math.Abs(point.Y - anchor.Y);
        // With aspect 16:9 (about 1.778), a 200×50 drag has ratio 4, so the height grows to 112.5.
        // A 50×200 drag sets the width to about 355.6.
        if (width / Math.Max(.001, height) > aspect) height = width / aspect;
        else width = height * aspect;

        double availableWidth = directionX > 0 ? frame.Right - anchor.X : anchor.X - frame.Left;
        double availableHeight = directionY > 0 ? frame.Bottom - anchor.Y : anchor.Y - frame.Top;
        // If the anchor is 150 units from the frame edge in the drag direction and the width is
        // 300, constrain is 0.5 and both sides halve. Constrain never exceeds 1.
        double constrain = Math.Min(1, Math.Min(
            availableWidth / Math.Max(.001, width),
            availableHeight / Math.Max(.001, height)));
        width *= constrain;
        height *= constrain;

        Point limit = new(anchor.X + directionX * width, anchor.Y + directionY * height);
        return NormalizeRect(anchor, limit);
    }

    /// <summary>
    /// A band of 10 units around each edge grabs that edge, corners win where two bands meet, and
    /// the interior moves the rectangle. On a narrow selection the left band is checked before the
    /// right.
    /// </summary>
    private static CropDragMode HitTestCropMode(Point point, Rect selection)
    {
        if (selection.IsEmpty) return CropDragMode.New;
        bool left = Math.Abs(point.X - selection.Left) <= 10 && point.Y >= selection.Top - 10 && point.Y <= selection.Bottom + 10;
        bool right = Math.Abs(point.X - selection.Right) <= 10 && point.Y >= selection.Top - 10 && point.Y <= selection.Bottom + 10;
        bool top = Math.Abs(point.Y - selection.Top) <= 10 && point.X >= selection.Left - 10 && point.X <= selection.Right + 10;
        bool bottom = Math.Abs(point.Y - selection.Bottom) <= 10 && point.X >= selection.Left - 10 && point.X <= selection.Right + 10;
        if (left && top) return CropDragMode.TopLeft;
        if (right && top) return CropDragMode.TopRight;
        if (left && bottom) return CropDragMode.BottomLeft;
        if (right && bottom) return CropDragMode.BottomRight;
        if (left) return CropDragMode.Left;
        if (right) return CropDragMode.Right;
        if (top) return CropDragMode.Top;
        if (bottom) return CropDragMode.Bottom;
        return selection.Contains(point) ? CropDragMode.Move : CropDragMode.New;
    }

    private static Cursor CursorForCropMode(CropDragMode mode) => mode switch
    {
        CropDragMode.TopLeft or CropDragMode.BottomRight => Cursors.SizeNWSE,
        CropDragMode.TopRight or CropDragMode.BottomLeft => Cursors.SizeNESW,
        CropDragMode.Left or CropDragMode.Right => Cursors.SizeWE,
        CropDragMode.Top or CropDragMode.Bottom => Cursors.SizeNS,
        CropDragMode.Move => Cursors.SizeAll,
        _ => Cursors.Cross
    };

    /// <summary>
    /// Negative sizes are floored at 0 because WPF rejects a negative Width or Height.
    /// </summary>
    private static void SetCanvasRect(FrameworkElement element, double left, double top, double width, double height)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    /// <summary>
    /// Centres the handle on the given corner point by offsetting it by half its size.
    /// </summary>
    private static void PositionCropHandle(FrameworkElement handle, double x, double y)
    {
        Canvas.SetLeft(handle, x - handle.Width / 2);
        Canvas.SetTop(handle, y - handle.Height / 2);
    }

    /// <summary>
    /// Stores where inside the overlay the pointer grabbed it, so the overlay keeps that offset and
    /// does not jump under the pointer.
    /// </summary>
    private void Watermark_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (EnableWatermarkCheck.IsChecked != true) return;
        RememberUndo();
        Point mouse = e.GetPosition(WatermarkCanvas);
        _watermarkDragOffset = new Point(mouse.X - Canvas.GetLeft(WatermarkDragContainer), mouse.Y - Canvas.GetTop(WatermarkDragContainer));
        _isDraggingWatermark = WatermarkDragContainer.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Positions against GetVideoRenderRect, the cropped and rotated output, while crop uses the
    /// uncropped source rectangle.
    /// </summary>
    private void Watermark_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingWatermark || e.LeftButton != MouseButtonState.Pressed) return;
        Rect frame = GetVideoRenderRect();
        if (frame.IsEmpty) return;
        Point mouse = e.GetPosition(WatermarkCanvas);
        // Falls back to the set Width and Height before layout has measured the container.
        double overlayWidth = WatermarkDragContainer.ActualWidth > 0 ? WatermarkDragContainer.ActualWidth : WatermarkDragContainer.Width;
        double overlayHeight = WatermarkDragContainer.ActualHeight > 0 ? WatermarkDragContainer.ActualHeight : WatermarkDragContainer.Height;
        (double left, double top, double normalizedX, double normalizedY) = CalculateWatermarkDrag(
            frame, new Size(overlayWidth, overlayHeight), mouse, _watermarkDragOffset);
        _watermarkX = normalizedX;
        _watermarkY = normalizedY;
        // Any drag makes the placement Custom; the combo is updated with the preset reset
        // suppressed, so the dragged position survives.
        _watermarkPlacement = WatermarkPlacement.Custom;
        SelectWatermarkPlacement(WatermarkPlacement.Custom);
        Canvas.SetLeft(WatermarkDragContainer, left);
        Canvas.SetTop(WatermarkDragContainer, top);
        e.Handled = true;
    }

    /// <summary>
    /// Redraws from the normalised position, so the final placement matches what Apply will store.
    /// </summary>
    private void Watermark_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingWatermark) return;
        _isDraggingWatermark = false;
        WatermarkDragContainer.ReleaseMouseCapture();
        UpdateWatermarkPreview();
        e.Handled = true;
    }

    /// <summary>
    /// Rejects files by their .png extension before decoding, then rejects a zero-size image. Sets
    /// the aspect used to size the overlay.
    /// </summary>
    private void LoadWatermarkPreview(string path)
    {
        if (!Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(T("Choose a PNG image for the watermark."));
        BitmapImage image = LoadBitmap(path);
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0) throw new InvalidDataException(T("The PNG watermark could not be read."));
        _watermarkAspect = (double)image.PixelWidth / image.PixelHeight;
        WatermarkPreviewImage.Source = image;
    }

    /// <summary>
    /// Shows the overlay only for video with the watermark enabled, a path set and an image loaded,
    /// then sizes and places it within the output frame.
    /// </summary>
    private void UpdateWatermarkPreview()
    {
        WatermarkSizeText.Text = $"{WatermarkSizeSlider.Value:0}%";
        WatermarkOpacityText.Text = $"{WatermarkOpacitySlider.Value:0}%";
        bool show = _item.HasVideo && EnableWatermarkCheck.IsChecked == true && !string.IsNullOrWhiteSpace(_watermarkPath) && WatermarkPreviewImage.Source is not null;
        WatermarkDragContainer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        Rect frame = GetVideoRenderRect();
        if (frame.IsEmpty) return;
        double width = Math.Max(24, frame.Width * (WatermarkSizeSlider.Value / 100));
        double height = width / Math.Max(.05, _watermarkAspect);
        // Width is the size percentage of the frame width, at least 24 units, and height follows
        // the PNG aspect but is capped at 80% of the frame height. On an 800×450 frame at 20% with
        // aspect 2, the box is 160×80.
        if (height > frame.Height * .8) { height = frame.Height * .8; width = height * _watermarkAspect; }
        WatermarkDragContainer.Width = width;
        WatermarkDragContainer.Height = height;
        WatermarkDragContainer.Opacity = WatermarkOpacitySlider.Value / 100;
        // With that 160-wide box, X 0.98 puts the left edge 0.98 × 640 = 627.2 units past the
        // frame's left.
        Canvas.SetLeft(WatermarkDragContainer, frame.Left + Math.Clamp(_watermarkX, 0, 1) * Math.Max(0, frame.Width - width));
        Canvas.SetTop(WatermarkDragContainer, frame.Top + Math.Clamp(_watermarkY, 0, 1) * Math.Max(0, frame.Height - height));
    }

    /// <summary>
    /// Fits the output picture. The item's saved crop is removed (not the unsaved fields), and 90
    /// or 270 degree rotation swaps the sides.
    /// </summary>
    private Rect GetVideoRenderRect()
    {
        double containerWidth = PreviewViewport.ActualWidth, containerHeight = PreviewViewport.ActualHeight;
        if (containerWidth <= 1 || containerHeight <= 1) return Rect.Empty;
        int width = Math.Max(2, _item.Width - _item.CropLeft - _item.CropRight);
        int height = Math.Max(2, _item.Height - _item.CropTop - _item.CropBottom);
        // Example: a 1920×1080 source with no crop rotated 90 degrees is fitted as 1080×1920.
        if (_item.Rotation is Models.Rotation.Clockwise90 or Models.Rotation.Clockwise270)
        {
            int swap = height; height = width; width = swap;
        }
        if (_item.Width <= 0 || _item.Height <= 0)
        {
            width = 16;
            height = 9;
        }
        double scale = Math.Min(containerWidth / width, containerHeight / height);
        double renderWidth = width * scale;
        double renderHeight = height * scale;
        return new Rect((containerWidth - renderWidth) / 2, (containerHeight - renderHeight) / 2, renderWidth, renderHeight);
    }

    /// <summary>
    /// Turns the pointer into a clamped top-left corner and a 0 to 1 position across the free
    /// space.
    /// </summary>
    internal static (double left, double top, double normalizedX, double normalizedY) CalculateWatermarkDrag(
        Rect frame, Size overlay, Point pointer, Point pointerOffset)
    {
        double left = Math.Clamp(pointer.X - pointerOffset.X, frame.Left,
            Math.Max(frame.Left, frame.Right - overlay.Width));
        double top = Math.Clamp(pointer.Y - pointerOffset.Y, frame.Top,
            Math.Max(frame.Top, frame.Bottom - overlay.Height));
        // If the overlay is at least as wide or tall as the frame there is no free space, and 0.5
        // is returned. Frame 0 to 800, overlay 160, pointer 500 with offset 40: left 460 and X =
        // 460 / 640, about 0.719.
        double normalizedX = frame.Width > overlay.Width
            ? (left - frame.Left) / (frame.Width - overlay.Width) : .5;
        double normalizedY = frame.Height > overlay.Height
            ? (top - frame.Top) / (frame.Height - overlay.Height) : .5;
        return (left, top, Math.Clamp(normalizedX, 0, 1), Math.Clamp(normalizedY, 0, 1));
    }

    /// <summary>
    /// Only the path box changes; language, title and flags are kept, and the burn check stays as
    /// it was.
    /// </summary>
    private void BrowseSubtitle_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = T("Choose subtitle file"),
            Filter = T("Subtitle files") + "|*.srt;*.ass;*.ssa;*.vtt|" + T("All files") + "|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            // The studio's candidate stays pending: Undo may bring its path back, and closing releases it.
            SubtitleText.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Opens the studio with the current path and metadata. A confirmed result disposes any earlier
    /// pending candidate and fills the path, the burn flag and the private metadata fields.
    /// </summary>
    private void OpenSubtitleStudio_Click(object sender, RoutedEventArgs e)
    {
        string? selected = string.IsNullOrWhiteSpace(SubtitleText.Text) ? null : SubtitleText.Text.Trim();
        var dialog = new SubtitleEditorDialog(
            _item,
            _locator,
            selected,
            _subtitleLanguage,
            _subtitleTitle,
            _subtitleDefault,
            _subtitleForced)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || dialog.ResultCandidate is null) return;

        // The earlier candidate is released before the new one is stored, so at most one pending
        // candidate exists.
        ReleasePendingSubtitleCandidate();
        _pendingSubtitleCandidate = dialog.ResultCandidate;
        SubtitleText.Text = _pendingSubtitleCandidate.CandidatePath;
        BurnSubtitleCheck.IsChecked = _pendingSubtitleCandidate.Mode == SubtitleOutputMode.BurnIntoVideo;
        _subtitleLanguage = _pendingSubtitleCandidate.Language;
        _subtitleTitle = _pendingSubtitleCandidate.Title;
        _subtitleDefault = _pendingSubtitleCandidate.IsDefault;
        _subtitleForced = _pendingSubtitleCandidate.IsForced;
        // Called directly because the private metadata fields raise no control events that
        // ObserveEditorChange could catch.
        ObserveEditorChange();
    }

    private void OpenMediaExtractor_Click(object sender, RoutedEventArgs e)
    {
        new MediaExtractorDialog(_item, _locator) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Restores neutral effect values, where 100 stands for a factor of 1.0 for contrast,
    /// saturation and gamma. Audio, crop and watermark settings are untouched.
    /// </summary>
    private void ResetEffects_Click(object sender, RoutedEventArgs e)
    {
        DeinterlaceCheck.IsChecked = false;
        DetelecineCheck.IsChecked = false;
        SelectComboByTag(DenoiseCombo, "0");
        SelectComboByTag(DebandCombo, "0");
        SelectComboByTag(SharpenCombo, "0");
        BrightnessSlider.Value = 0;
        ContrastSlider.Value = 100;
        SaturationSlider.Value = 100;
        GammaSlider.Value = 100;
        HueSlider.Value = 0;
        FadeInSlider.Value = 0;
        FadeOutSlider.Value = 0;
        GrayscaleCheck.IsChecked = false;
    }

    /// <summary>
    /// Adds a chapter at the playhead. It first commits any open grid edit, so chapter times
    /// reflect what was typed.
    /// </summary>
    private void AddChapter_Click(object sender, RoutedEventArgs e)
    {
        ChapterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        TimeSpan start = TimeSpan.FromSeconds(Math.Clamp(Timeline.Position, 0, Timeline.Maximum));
        // A chapter already starting within 1 ms of the playhead is selected instead of creating a
        // duplicate.
        MediaChapter? atStart = _chapters.FirstOrDefault(chapter => (chapter.Start - start).Duration() <= TimeSpan.FromMilliseconds(1));
        if (atStart is not null)
        {
            ChapterGrid.SelectedItem = atStart;
            ChapterGrid.ScrollIntoView(atStart);
            return;
        }

        // A chapter that contains the playhead is cut to end there later; the one with the
        // earliest end wins if several overlap.
        MediaChapter? previous = _chapters
            .Where(chapter => chapter.Start < start && chapter.End > start)
            .OrderBy(chapter => chapter.End)
            .FirstOrDefault();
        // The new chapter ends at the next chapter's start, else at the containing chapter's old
        // end, else 30 s later capped at the maximum. A chapter from 0 to 60 s with the playhead
        // at 20 s becomes 0 to 20 s, and the new one runs 20 to 60 s.
        TimeSpan end = _chapters
                .Where(chapter => chapter.Start > start)
                .OrderBy(chapter => chapter.Start)
                .FirstOrDefault()?.Start
            ?? previous?.End
            ?? TimeSpan.FromSeconds(Math.Min(Timeline.Maximum, start.TotalSeconds + 30.0));
        // At the timeline end the default collapses to zero length, so one frame (at least 50 ms)
        // is tried. If that is still capped to the start, nothing is added.
        if (end <= start)
            end = TimeSpan.FromSeconds(Math.Min(
                Timeline.Maximum, start.TotalSeconds + Math.Max(0.05, 1.0 / Math.Max(1, _item.FrameRate))));
        if (end <= start) return;

        // The containing chapter is shortened only after the new chapter is known to be valid.
        if (previous is not null) previous.End = start;
        var chapter = new MediaChapter { Title = T("Chapter {0}", _chapters.Count + 1), Start = start, End = end };
        _chapters.Add(chapter);
        ChapterGrid.SelectedItem = chapter;
        ChapterGrid.ScrollIntoView(chapter);
    }
    /// <summary>
    /// The start and end setters check only the chapter's own other bound; other chapters are not
    /// checked here.
    /// </summary>
    private void SetChapterStart_Click(object sender, RoutedEventArgs e)
    {
        if (ChapterGrid.SelectedItem is not MediaChapter chapter) return;
        TimeSpan position = TimeSpan.FromSeconds(Math.Clamp(Timeline.Position, 0, Timeline.Maximum));
        if (position >= chapter.End)
        {
            MessageBox.Show(this, T("Chapter start must be earlier than chapter end."), T("Chapters"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        chapter.Start = position;
    }
    private void SetChapterEnd_Click(object sender, RoutedEventArgs e)
    {
        if (ChapterGrid.SelectedItem is not MediaChapter chapter) return;
        TimeSpan position = TimeSpan.FromSeconds(Math.Clamp(Timeline.Position, 0, Timeline.Maximum));
        if (position <= chapter.Start)
        {
            MessageBox.Show(this, T("Chapter end must be later than chapter start."), T("Chapters"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        chapter.End = position;
    }
    /// <summary>
    /// After deletion the row now at the same index is selected, or the new last row.
    /// </summary>
    private void DeleteChapter_Click(object sender, RoutedEventArgs e)
    {
        if (ChapterGrid.SelectedItem is not MediaChapter chapter) return;
        int index = _chapters.IndexOf(chapter);
        _chapters.Remove(chapter);
        ChapterGrid.SelectedIndex = _chapters.Count == 0 ? -1 : Math.Min(index, _chapters.Count - 1);
    }
    /// <summary>
    /// Orders chapters by start and then end, rebuilding the collection from Clone results in that
    /// order.
    /// </summary>
    private void SortChapters_Click(object sender, RoutedEventArgs e)
    {
        ChapterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var sorted = _chapters.OrderBy(chapter => chapter.Start).ThenBy(chapter => chapter.End)
            .Select(chapter => chapter.Clone()).ToArray();
        _chapters.Clear();
        foreach (MediaChapter chapter in sorted) _chapters.Add(chapter);
    }
    /// <summary>
    /// Replaces the chapters with ChapterTimelineService.MakeLinear output over the full duration
    /// and selects the first.
    /// </summary>
    private void MakeChaptersLinear_Click(object sender, RoutedEventArgs e)
    {
        ChapterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var linear = ChapterTimelineService.MakeLinear(_chapters, _item.Duration);
        _chapters.Clear();
        foreach (MediaChapter chapter in linear) _chapters.Add(chapter);
        ChapterGrid.SelectedIndex = _chapters.Count == 0 ? -1 : 0;
    }

    /// <summary>
    /// Validates before writing anything: the crop fields, then the chapters (switching to the
    /// Chapters tab on error), then the subtitle commit. Any failure returns with _item unchanged.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        ChapterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!TryReadCropValues(out var crop, true)) return;
        if (!ChapterTimelineService.TryValidateLinear(_chapters, _item.Duration, out string chapterError))
        {
            EditTabs.SelectedItem = ChaptersTab;
            MessageBox.Show(this, T(chapterError), T("Chapters"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string? subtitlePath = string.IsNullOrWhiteSpace(SubtitleText.Text) ? null : SubtitleText.Text.Trim();
        // A pending studio result is committed only if the path box still names its file; a path
        // browsed or typed afterwards is kept as entered.
        if (_pendingSubtitleCandidate is not null && PathsEqual(_pendingSubtitleCandidate.CandidatePath, subtitlePath))
        {
            try { subtitlePath = _pendingSubtitleCandidate.Commit(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, T("Subtitles"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // A range touching either end of the file is stored as null, meaning no trim on that side.
        _item.TrimStart = Timeline.LowerValue <= 0 ? null : TimeSpan.FromSeconds(Timeline.LowerValue);
        _item.TrimEnd = Timeline.UpperValue >= Timeline.Maximum ? null : TimeSpan.FromSeconds(Timeline.UpperValue);
        _item.Segments.Clear();
        _item.Segments.AddRange(_segments.Select(segment => new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End }));
        _item.Chapters.Clear();
        _item.Chapters.AddRange(_chapters.Select(chapter => chapter.Clone()));
        // The selected tag is parsed straight into the Rotation enum, with None used when no item
        // is selected.
        _item.Rotation = Enum.Parse<Models.Rotation>((RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None");
        (_item.CropLeft, _item.CropTop, _item.CropRight, _item.CropBottom) = crop;
        _item.SubtitlePath = subtitlePath;
        _item.BurnSubtitles = BurnSubtitleCheck.IsChecked == true;
        _item.SubtitleLanguage = _subtitleLanguage;
        _item.SubtitleTitle = _subtitleTitle;
        _item.SubtitleDefault = _subtitleDefault;
        _item.SubtitleForced = _subtitleForced;
        _item.NormalizeAudio = NormalizeAudioCheck.IsChecked == true;
        _item.AudioGainDb = AudioGainSlider.Value;
        _item.AudioNoiseReduction = AudioNoiseReductionCheck.IsChecked == true;
        _item.AudioCompressor = AudioCompressorCheck.IsChecked == true;
        _item.Deinterlace = DeinterlaceCheck.IsChecked == true;
        _item.Detelecine = DetelecineCheck.IsChecked == true;
        _item.DenoiseStrength = ParseEffectStrength(DenoiseCombo);
        _item.DebandStrength = ParseEffectStrength(DebandCombo);
        _item.SharpenStrength = ParseEffectStrength(SharpenCombo);
        // Slider percentages go back to factors, e.g. contrast 150 becomes 1.5.
        _item.Brightness = BrightnessSlider.Value / 100;
        _item.Contrast = ContrastSlider.Value / 100;
        _item.Saturation = SaturationSlider.Value / 100;
        _item.Gamma = GammaSlider.Value / 100;
        _item.HueDegrees = HueSlider.Value;
        _item.FadeInSeconds = FadeInSlider.Value;
        _item.FadeOutSeconds = FadeOutSlider.Value;
        _item.Grayscale = GrayscaleCheck.IsChecked == true;
        // A disabled watermark stores a null path but keeps its placement, position, size and
        // opacity.
        _item.WatermarkPath = EnableWatermarkCheck.IsChecked == true ? _watermarkPath : null;
        _item.WatermarkPlacement = _watermarkPlacement;
        _item.WatermarkX = _watermarkX;
        _item.WatermarkY = _watermarkY;
        _item.WatermarkScalePercent = WatermarkSizeSlider.Value;
        _item.WatermarkOpacityPercent = WatermarkOpacitySlider.Value;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The field is cleared before Dispose, so a throwing Dispose cannot leave a disposed candidate
    /// referenced.
    /// </summary>
    private void ReleasePendingSubtitleCandidate()
    {
        OwnedSubtitleCandidate? candidate = _pendingSubtitleCandidate;
        _pendingSubtitleCandidate = null;
        candidate?.Dispose();
    }

    /// <summary>
    /// Compares full paths case-insensitively. A blank or unresolvable path counts as different, so
    /// Apply keeps the typed path without committing.
    /// </summary>
    private static bool PathsEqual(string left, string? right)
    {
        if (string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing or non-numeric tag counts as 0; other values clamp to 0 to 3.
    /// </summary>
    private static int ParseEffectStrength(ComboBox combo)
    {
        string? text = (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        return int.TryParse(text, out int value) ? Math.Clamp(value, 0, 3) : 0;
    }

    /// <summary>
    /// Selects the first item when no tag matches, so the combo needs at least one item.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag, StringComparison.Ordinal))
            ?? combo.Items[0];
    }

    /// <summary>
    /// Unhooks the language event and releases an uncommitted subtitle candidate, then stops every
    /// timer and player before cancelling background work.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
        ReleasePendingSubtitleCandidate();
        // Setting _isClosing before cancelling lets awaiting preview handlers see it when they
        // resume and stop.
        _isClosing = true;
        Pause();
        _openWatchdog.Stop();
        _seekTimer.Stop();
        _previewDebounce.Stop();
        // Linked frame sources are cancelled with _lifetime and disposed before it.
        _lifetime.Cancel();
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        try { PreviewMedia.Stop(); PreviewMedia.Close(); } catch { }
        _lifetime.Dispose();
    }

    /// <summary>
    /// Defers at Background priority and rebuilds the strings composed in code, which applying the
    /// localisation service does not cover.
    /// </summary>
    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        if (_isClosing) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            MediaInfoText.Text = _item.MediaSummary + "  •  " + _item.DurationText;
            UpdateTimelineText();
            LocalizationService.Current.Apply(this);
            ApplyChapterLocalization();
            UpdateCropModeButton();
            if (_cropModeActive) UpdateCropOverlay();
        }, DispatcherPriority.Background);
    }
    /// <summary>
    /// Column headers are set in code, at start-up and after each language change.
    /// </summary>
    private void ApplyChapterLocalization()
    {
        ChapterUseColumn.Header = T("Use");
        ChapterTitleColumn.Header = T("Title");
        ChapterStartColumn.Header = T("Start");
        ChapterEndColumn.Header = T("End");
    }

    /// <summary>
    /// A missing or unreadable thumbnail is ignored; the preview stays empty until a frame or video
    /// arrives.
    /// </summary>
    private void ShowInitialThumbnail()
    {
        if (string.IsNullOrWhiteSpace(_item.ThumbnailPath) || !File.Exists(_item.ThumbnailPath)) return;
        try
        {
            PreviewImage.Source = LoadBitmap(_item.ThumbnailPath);
            PreviewImage.Visibility = Visibility.Visible;
        }
        catch { }
    }

    /// <summary>
    /// A null percent shows an indeterminate bar; any value is clamped to 0 to 100.
    /// </summary>
    private void ShowBusy(string message, double? percent = null)
    {
        BusyOverlay.Visibility = Visibility.Visible;
        BusyText.Text = message;
        BusyProgress.IsIndeterminate = percent is null;
        BusyProgress.Value = Math.Clamp(percent ?? 0, 0, 100);
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not held open. Freeze makes the
    /// image immutable and usable across threads.
    /// </summary>
    private static BitmapImage LoadBitmap(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Durations of a day or more add a day field, because hh only covers 0 to 23: 25 h 3 min
    /// prints as 1.01:03:00.000.
    /// </summary>
    private static string FormatTime(TimeSpan value) => value.ToString(value.TotalHours >= 24 ? @"d\.hh\:mm\:ss\.fff" : @"hh\:mm\:ss\.fff");
    /// <summary>
    /// A plain number is read as seconds in invariant culture, so 90.5 gives 1 min 30.5 s. Other
    /// text is tried as a TimeSpan, so 1:30 means 1 h 30 min. Anything else throws with a localised
    /// message naming the field.
    /// </summary>
    private static TimeSpan? ParseOptionalTime(string? text, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) return TimeSpan.FromSeconds(seconds);
        if (TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out TimeSpan value)) return value;
        throw new FormatException(T("The {0} time is not valid. Use hh:mm:ss.fff or seconds.", T(field)));
    }
    /// <summary>
    /// Accepts non-negative whole numbers after trimming spaces; anything else throws a localised
    /// message naming the side.
    /// </summary>
    private static int ParseCrop(string? text, string field)
    {
        if (!int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
            throw new FormatException(T("Crop {0} must be zero or a positive whole number.", T(field)));
        return value;
    }
    /// <summary>
    /// Looks up each user-visible string by its English text and formats it with the given
    /// arguments.
    /// </summary>
    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
