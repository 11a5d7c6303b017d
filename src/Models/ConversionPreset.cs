/*
 * Describes one output format as an immutable record holding its extension, encoders and default
 * quality, bitrate, size, resolution and frame-rate settings; omitted settings default to a
 * video-bearing, non-remux, constant-quality preset.
 */
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public sealed record ConversionPreset(
    string Id,
    string Name,
    string Description,
    string Extension,
    string VideoEncoder,
    string AudioEncoder,
    int DefaultQuality,
    int DefaultAudioBitrate,
    bool SupportsVideo = true,
    bool IsRemux = false,
    string DefaultResolution = "Same as source",
    string DefaultFrameRate = "Same as source",
    string Category = "General",
    EncodingRateMode DefaultRateMode = EncodingRateMode.Quality,
    int DefaultVideoBitrateKbps = 4_000,
    int DefaultTargetSizeMb = 700,
    bool DefaultTwoPass = false,
    string QualitySemantics = "Balanced constant quality",
    string SizeSemantics = "Variable size; quality controlled",
    string RequiredHardwareEncoder = null,
    string SearchTerms = "")
{
    /// <summary>
    /// Description serves as the lookup key, and the localized text is fetched on each read rather
    /// than stored.
    /// </summary>
    public string LocalizedDescription => LocalizationService.Current.Text(Description);
    /// <summary>
    /// Joining needs a re-encoding video preset, so audio-only presets, remux presets and the
    /// preset with Id "gif" are excluded.
    /// </summary>
    public bool CanJoin => SupportsVideo && !IsRemux && Id != "gif";
    public override string ToString() => Name;
}
