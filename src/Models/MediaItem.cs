/*
 * Represents one queued source: the probed media facts, the user's edits and the status of its
 * last job. Only progress, thumbnail, output and error state raise change notifications. The edit
 * and probe fields change silently, so callers use NotifyEditSummary or ApplyPreparedSource to
 * refresh bindings. Status is kept as an English key and translated on each read. An online source
 * counts as local once its downloaded file exists at FilePath. CreateSegmentVariant clones the
 * item into one independent job per segment.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public enum Rotation { None, Clockwise90, Clockwise180, Clockwise270, FlipHorizontal, FlipVertical }

public enum WatermarkPlacement { TopLeft, TopRight, Center, BottomLeft, BottomRight, Custom }

/// <summary>The video stream that the probe found first.</summary>
public sealed record MediaStreamInfo(string? Codec, int Width, int Height, double FrameRate, string? PixelFormat);

/// <summary>One row of the queue: the probed source, the user's edits and the state of its last job.</summary>
public sealed class MediaItem : INotifyPropertyChanged
{
    private double _progress;
    private string? _thumbnailPath;
    private bool _isThumbnailLoading;
    private string? _outputPath;
    /// <summary>
    /// English key, translated by StatusText on every read.
    /// </summary>
    private string _statusKey = "Ready";
    private string? _lastError;
    private string? _diagnosticLog;
    private bool _hasFailed;
    /// <summary>
    /// True between StartLocalPreparation and ClearPreparedLocalPath, and it blocks editing.
    /// </summary>
    private bool _isPreparingLocalSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; init; } = Guid.NewGuid();
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to Title when there is no path, as for an online source that is not yet
    /// downloaded.
    /// </summary>
    public string FileName => string.IsNullOrWhiteSpace(FilePath) ? Title : Path.GetFileName(FilePath);
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Local items are identified by their full path, so different relative spellings of one file
    /// match.
    /// </summary>
    public string SourceIdentity => OnlineSource?.SourceIdentity ?? Path.GetFullPath(FilePath);
    public string? ThumbnailPath { get => _thumbnailPath; set => Set(ref _thumbnailPath, value); }
    public bool IsThumbnailLoading { get => _isThumbnailLoading; set => Set(ref _isThumbnailLoading, value); }

    public TimeSpan Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public string? VideoCodec { get; set; }
    public string? PixelFormat { get; set; }
    public string? HdrTransfer { get; set; }
    public bool HasVideo { get; set; }
    public bool HasAudio { get; set; }
    public int VideoTrackCount { get; set; }
    public int AudioTrackCount { get; set; }
    public int SubtitleTrackCount { get; set; }
    public int AttachmentTrackCount { get; set; }
    public int ChapterCount { get; set; }
    /// <summary>
    /// A new record on each read, or null for audio-only sources.
    /// </summary>
    public MediaStreamInfo? VideoStream => HasVideo ? new(VideoCodec, Width, Height, FrameRate, PixelFormat) : null;
    public List<MediaTrackMetadata> AudioTracks { get; set; } = [];
    public List<MediaTrackMetadata> SubtitleTracks { get; set; } = [];
    public List<MediaChapter> Chapters { get; set; } = [];

    /// <summary>
    /// Null means no trim at that end.
    /// </summary>
    public TimeSpan? TrimStart { get; set; }
    public TimeSpan? TrimEnd { get; set; }
    /// <summary>
    /// When there are segments, EditSummary reports them instead of the trim.
    /// </summary>
    public List<MediaSegment> Segments { get; set; } = [];
    public Rotation Rotation { get; set; }
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }
    public string? SubtitlePath { get; set; }
    public bool BurnSubtitles { get; set; }
    /// <summary>
    /// The undetermined language code.
    /// </summary>
    public string SubtitleLanguage { get; set; } = "und";
    public string SubtitleTitle { get; set; } = string.Empty;
    public bool SubtitleDefault { get; set; }
    public bool SubtitleForced { get; set; }
    public bool NormalizeAudio { get; set; }
    public double AudioGainDb { get; set; }
    public bool AudioNoiseReduction { get; set; }
    public bool AudioCompressor { get; set; }
    public bool Deinterlace { get; set; }
    public bool Detelecine { get; set; }
    public int DenoiseStrength { get; set; }
    public int DebandStrength { get; set; }
    public int SharpenStrength { get; set; }
    public double Brightness { get; set; }
    /// <summary>
    /// A value of 1 leaves the picture unchanged, as with Saturation and Gamma.
    /// </summary>
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Gamma { get; set; } = 1;
    public double HueDegrees { get; set; }
    public bool Grayscale { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    public string? WatermarkPath { get; set; }
    public WatermarkPlacement WatermarkPlacement { get; set; } = WatermarkPlacement.BottomRight;
    public double WatermarkX { get; set; } = 0.95;
    public double WatermarkY { get; set; } = 0.95;
    public double WatermarkScalePercent { get; set; } = 20;
    public double WatermarkOpacityPercent { get; set; } = 100;
    public bool HasWatermark => !string.IsNullOrWhiteSpace(WatermarkPath);
    public JobConversionOptions? JobOptions { get; set; }

    public OnlineInputSource? OnlineSource { get; set; }
    public bool IsOnlineSource => OnlineSource is not null;
    /// <summary>True while an online source has no downloaded local file yet.</summary>
    public bool NeedsOnlineDownload => IsOnlineSource && (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath));
    /// <summary>
    /// True for an online source whose download exists on disk.
    /// </summary>
    public bool HasPreparedLocalSource => IsOnlineSource && !NeedsOnlineDownload;
    /// <summary>
    /// False while no download exists and while a local copy is being prepared.
    /// </summary>
    public bool CanEditSource => !NeedsOnlineDownload && !_isPreparingLocalSource;

    /// <summary>
    /// Set raises PropertyChanged only when the value actually changes.
    /// </summary>
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public string StatusText => LocalizationService.Current.Text(_statusKey);
    public string? OutputPath { get => _outputPath; set => Set(ref _outputPath, value); }
    public string? LastError { get => _lastError; private set => Set(ref _lastError, value); }
    public string? DiagnosticLog
    {
        get => _diagnosticLog;
        // Also notifies HasDiagnosticLog, which depends on this value.
        private set { Set(ref _diagnosticLog, value); OnPropertyChanged(nameof(HasDiagnosticLog)); }
    }
    public bool HasDiagnosticLog => !string.IsNullOrWhiteSpace(DiagnosticLog);
    public int RetryCount { get; private set; }
    /// <summary>
    /// Reflects the last RecordJobResult call only.
    /// </summary>
    public bool CanRetry => _hasFailed;

    /// <summary>
    /// For example, 125 seconds gives "2:05" and 75 minutes gives "1:15:00".
    /// </summary>
    public string DurationText => Duration.ToString(Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);

    public string MediaSummary
    {
        get
        {
            var parts = new List<string>();
            if (HasVideo && Width > 0 && Height > 0) parts.Add($"{Width}x{Height}");
            // For example, 29.97 stays "29.97" and 25.0 becomes "25", using the current UI
            // culture.
            if (HasVideo && FrameRate > 0) parts.Add(LocalizationService.Current.Text("{0} fps", FrameRate.ToString("0.##", LocalizationService.Current.Culture)));
            if (!string.IsNullOrWhiteSpace(VideoCodec)) parts.Add(VideoCodec.ToUpperInvariant());
            if (AudioTrackCount > 0) parts.Add(LocalizationService.Current.Text("{0} audio track(s)", AudioTrackCount));
            if (SubtitleTrackCount > 0) parts.Add(LocalizationService.Current.Text("{0} subtitle track(s)", SubtitleTrackCount));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>A short line naming the edits that the next job applies.</summary>
    public string EditSummary
    {
        get
        {
            var parts = new List<string>();
            if (Segments.Count > 0) parts.Add(LocalizationService.Current.Text("{0} segment(s)", Segments.Count));
            else if (TrimStart is not null || TrimEnd is not null) parts.Add(LocalizationService.Current.Text("Trimmed"));
            if (Rotation != Rotation.None) parts.Add(LocalizationService.Current.Text("Rotated"));
            // Any positive total counts. For example, CropLeft 10 alone reports a crop.
            if (CropLeft + CropTop + CropRight + CropBottom > 0) parts.Add(LocalizationService.Current.Text("Cropped"));
            if (!string.IsNullOrWhiteSpace(SubtitlePath)) parts.Add(LocalizationService.Current.Text("Subtitles"));
            if (HasWatermark) parts.Add(LocalizationService.Current.Text("Watermark"));
            return string.Join(" · ", parts);
        }
    }

    public void SetLocalizedStatus(string englishKey)
    {
        _statusKey = englishKey;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Only the percentage is stored, clamped so that 103.2 shows as 100.
    /// </summary>
    public void ApplyConversionProgress(double percent, string speed, TimeSpan? eta)
    {
        Progress = Math.Clamp(percent, 0, 100);
    }

    public void RecordJobResult(bool success, string? error, string? diagnosticLog, bool isRetry)
    {
        // Counts retries only. A first run leaves the count unchanged.
        if (isRetry) RetryCount++;
        _hasFailed = !success;
        // A success clears any earlier error. The log is replaced either way, and a null log
        // clears it.
        LastError = success ? null : error;
        DiagnosticLog = diagnosticLog;
        OnPropertyChanged(nameof(CanRetry));
    }

    public void StartLocalPreparation()
    {
        _isPreparingLocalSource = true;
        OnPropertyChanged(nameof(CanEditSource));
    }

    public void ClearPreparedLocalPath(bool deleteFile)
    {
        // Deletes only a downloaded copy of an online source, never a local original. Because
        // FilePath is kept, the deleted file makes NeedsOnlineDownload true again.
        if (deleteFile && HasPreparedLocalSource) File.Delete(FilePath);
        _isPreparingLocalSource = false;
        OnPropertyChanged(nameof(CanEditSource));
    }

    /// <summary>Takes the probe of a downloaded online source into this row, which then reads as a local file.</summary>
    public void ApplyPreparedSource(MediaItem probed)
    {
        (FilePath, Duration, Width, Height, FrameRate, VideoCodec, PixelFormat, HdrTransfer) = (probed.FilePath, probed.Duration, probed.Width, probed.Height, probed.FrameRate, probed.VideoCodec, probed.PixelFormat, probed.HdrTransfer);
        (HasVideo, HasAudio, VideoTrackCount, AudioTrackCount, SubtitleTrackCount, AttachmentTrackCount, ChapterCount) = (probed.HasVideo, probed.HasAudio, probed.VideoTrackCount, probed.AudioTrackCount, probed.SubtitleTrackCount, probed.AttachmentTrackCount, probed.ChapterCount);
        (AudioTracks, SubtitleTracks, Chapters) = (probed.AudioTracks, probed.SubtitleTracks, probed.Chapters);
        // Keeps a thumbnail the row already has.
        ThumbnailPath ??= probed.ThumbnailPath;
        // A null name tells bindings that every property may have changed.
        OnPropertyChanged(null);
    }

    public void NotifyEditSummary() => OnPropertyChanged(nameof(EditSummary));

    /// <summary>
    /// StatusText, MediaSummary and EditSummary are translated on read, so they are re-raised after
    /// a language switch.
    /// </summary>
    public void NotifyLocalizationChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(MediaSummary));
        OnPropertyChanged(nameof(EditSummary));
    }

    /// <summary>A copy of this item that converts only <paramref name="segment"/>.</summary>
    public MediaItem CreateSegmentVariant(MediaSegment segment)
    {
        // A shallow copy. Status, progress and references such as JobOptions and OnlineSource stay
        // shared with the original until replaced below.
        var variant = (MediaItem)MemberwiseClone();
        // Without this, handlers subscribed to the original would also receive the variant's
        // changes.
        variant.PropertyChanged = null;
        variant.TrimStart = segment.Start;
        variant.TrimEnd = segment.End;
        // Empty, so the variant converts its one trim range and is not split again.
        variant.Segments = [];
        // For example, Title "Holiday" with segment "Intro" becomes "Holiday - Intro". A blank
        // name, or one equal to Title, keeps Title.
        if (!string.IsNullOrWhiteSpace(segment.Name) && segment.Name != Title) variant.Title = $"{Title} - {segment.Name}";
        // New lists, so adding or removing tracks on the variant does not change the original. The
        // entries themselves are shared.
        variant.AudioTracks = [.. AudioTracks];
        variant.SubtitleTracks = [.. SubtitleTracks];
        // Each chapter goes through its Clone method, so the variant gets its own chapter objects.
        variant.Chapters = Chapters.Select(chapter => chapter.Clone()).ToList();
        return variant;
    }

    public override string ToString() => FileName;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises nothing, which avoids redundant binding updates.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
