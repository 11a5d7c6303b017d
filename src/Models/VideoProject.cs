/*
 * Defines the serializable shape of a saved queue: a versioned root that holds the output options
 * and one item per source. Each item carries its trim, crop, filter, audio, watermark, track,
 * segment and chapter edits, plus an optional disc title or online source. Every type is a plain
 * mutable class with settable properties and initialized defaults. A reader that sets only the
 * properties present in a file therefore leaves the rest at those defaults. The queue-wide options
 * keep their choices as strings, while item values such as Rotation and WatermarkPlacement use
 * their enum types directly.
 */
namespace FreeVideoConverter.Models;

/// <summary>
/// A saved queue (.fvcjproject and the recovery file): the output options and every item with its edits.
/// </summary>
public sealed class VideoProject
{
    /// <summary>
    /// A newly created project carries format version 2.
    /// </summary>
    public int FormatVersion { get; set; } = 2;
    public DateTimeOffset SavedUtc { get; set; }
    public VideoProjectOptions Options { get; set; } = new();
    public List<VideoProjectItem> Items { get; set; } = new();
}

/// <summary>The main window's output options, with enums stored by name.</summary>
public sealed class VideoProjectOptions
{
    public string Mode { get; set; } = string.Empty; // "cut", "join" or "" (older files: JoinFiles decides)
    /// <summary>
    /// The defaults describe a fresh queue: the mp4-h264 preset, the source's own resolution and
    /// frame rate, and 192 kbps audio.
    /// </summary>
    public string PresetId { get; set; } = "mp4-h264";
    public string OutputDirectory { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public string AudioBitrate { get; set; } = "192 kbps";
    /// <summary>
    /// Quality, VideoBitrateKbps and TargetSizeMb are all stored side by side; RateMode, stored by
    /// name, selects which of them applies.
    /// </summary>
    public int Quality { get; set; } = 22;
    public bool UseHardware { get; set; }
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; } = true;
    public string HdrHandling { get; set; } = "Auto";
    public string RateMode { get; set; } = "Quality";
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }
    public bool JoinFiles { get; set; }
    public string JoinStrategy { get; set; } = "Auto";
}

/// <summary>One queued source with the edits of MediaItem.</summary>
public sealed class VideoProjectItem
{
    public string FilePath { get; set; } = string.Empty;
    public string? OutputPath { get; set; }
    public VideoProjectDiscTitle? DiscTitle { get; set; }
    public OnlineInputSource? OnlineSource { get; set; }
    /// <summary>
    /// Null means the item is not trimmed at that end.
    /// </summary>
    public TimeSpan? TrimStart { get; set; }
    public TimeSpan? TrimEnd { get; set; }
    public Rotation Rotation { get; set; }
    /// <summary>
    /// Crop amounts for each edge, where zero leaves that side uncut.
    /// </summary>
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }
    public string? SubtitlePath { get; set; }
    public bool BurnSubtitles { get; set; }
    public string SubtitleLanguage { get; set; } = "und";
    public string SubtitleTitle { get; set; } = string.Empty;
    public bool SubtitleDefault { get; set; }
    public bool SubtitleForced { get; set; }
    public bool NormalizeAudio { get; set; }
    public bool Deinterlace { get; set; }
    public bool Detelecine { get; set; }
    public int DenoiseStrength { get; set; }
    public int DebandStrength { get; set; }
    public int SharpenStrength { get; set; }
    /// <summary>
    /// The colour adjustments default to neutral values: zero brightness and hue shift, and a
    /// factor of 1 for contrast, saturation and gamma.
    /// </summary>
    public double Brightness { get; set; }
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Gamma { get; set; } = 1;
    public double HueDegrees { get; set; }
    public bool Grayscale { get; set; }
    public double AudioGainDb { get; set; }
    public bool AudioNoiseReduction { get; set; }
    public bool AudioCompressor { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    public string? WatermarkPath { get; set; }
    public WatermarkPlacement WatermarkPlacement { get; set; } = WatermarkPlacement.BottomRight;
    /// <summary>
    /// WatermarkX and WatermarkY both default to 0.98, matching the BottomRight placement default.
    /// Scale and opacity are stored as percentages.
    /// </summary>
    public double WatermarkX { get; set; } = 0.98;
    public double WatermarkY { get; set; } = 0.98;
    public double WatermarkScalePercent { get; set; } = 20;
    public double WatermarkOpacityPercent { get; set; } = 85;
    /// <summary>
    /// These hold one entry per source track, with its selection and its disposition flags such as
    /// default and forced.
    /// </summary>
    public List<VideoProjectTrack> AudioTracks { get; set; } = new();
    public List<VideoProjectTrack> SubtitleTracks { get; set; } = new();
    public JobConversionOptions? JobOptions { get; set; }
    public List<VideoProjectSegment> Segments { get; set; } = new();
    public List<VideoProjectChapter> Chapters { get; set; } = new();
}

public sealed class VideoProjectTrack
{
    public string? Language { get; set; }
    public string? Title { get; set; }
    public bool IsSelected { get; set; }
    public bool IsDefault { get; set; }
    public bool IsForced { get; set; }
    public bool IsOriginal { get; set; }
    public bool IsCommentary { get; set; }
    public bool IsHearingImpaired { get; set; }
    public bool IsVisualImpaired { get; set; }
}

public sealed class VideoProjectSegment
{
    public string Name { get; set; } = string.Empty;
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
}

public sealed class VideoProjectChapter
{
    public string Title { get; set; } = string.Empty;
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    /// <summary>
    /// A chapter is kept by default; clearing IsIncluded leaves it out.
    /// </summary>
    public bool IsIncluded { get; set; } = true;
}

/// <summary>A DVD or Blu-ray title, with its file extents stored relative to the disc folder.</summary>
public sealed class VideoProjectDiscTitle
{
    /// <summary>
    /// SourceRoot is the disc folder against which each extent's RelativePath is resolved.
    /// </summary>
    public string SourceRoot { get; set; } = string.Empty;
    public DiscSourceKind Kind { get; set; }
    public string TitleId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public List<VideoProjectDiscSegment> Segments { get; set; } = new();
    public List<VideoProjectDiscChapter> Chapters { get; set; } = new();
    public List<VideoProjectDiscTrack> Tracks { get; set; } = new();
}

public sealed class VideoProjectDiscSegment
{
    public int Index { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public List<VideoProjectDiscExtent> Extents { get; set; } = new();
    public TimeSpan InPoint { get; set; }
    public TimeSpan OutPoint { get; set; }
    public TimeSpan Duration { get; set; }
    public uint? FirstSector { get; set; }
    public uint? LastSector { get; set; }
    public bool Seamless { get; set; }
    /// <summary>
    /// Angle defaults to 1, the first camera angle.
    /// </summary>
    public int Angle { get; set; } = 1;
}

public sealed class VideoProjectDiscExtent
{
    public string RelativePath { get; set; } = string.Empty;
    /// <summary>
    /// Each extent is a byte range of one file, so a segment's list of extents can span several
    /// files or parts of them.
    /// </summary>
    public long ByteOffset { get; set; }
    public long ByteLength { get; set; }
}

public sealed class VideoProjectDiscChapter
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
}

public sealed class VideoProjectDiscTrack
{
    public DiscSourceTrackKind Kind { get; set; }
    public int LogicalIndex { get; set; }
    /// <summary>
    /// StreamId, IsForced, Channels and SampleRate are nullable, so any of them can stay unset for
    /// a track.
    /// </summary>
    public int? StreamId { get; set; }
    public string Codec { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool? IsForced { get; set; }
    public bool IsSecondary { get; set; }
    public int? Channels { get; set; }
    public int? SampleRate { get; set; }
}
