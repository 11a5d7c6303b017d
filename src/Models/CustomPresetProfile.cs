/*
 * Stores a user preset as a built-in preset id plus overrides, and converts it to and from
 * ConversionSettings. FromSettings copies every field except the output folder and join strategy.
 * ToSettings takes those two back from the caller. Summary builds a localized one-line description
 * for display.
 */
using System.Text.Json.Serialization;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

/// <summary>
/// A named set of output settings on top of a built-in preset. The output folder and the join strategy
/// stay the main window's, so a profile holds neither.
/// </summary>
public sealed class CustomPresetProfile
{
    /// <summary>
    /// 32 hex digits, new for each instance. A deserialized value replaces it through the setter.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Must name a preset in PresetCatalog for ToSettings to succeed.
    /// </summary>
    public string BasePresetId { get; set; } = "mp4-h264";
    /// <summary>
    /// Stored as the English key. Summary translates it when it is shown.
    /// </summary>
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    /// <summary>
    /// Used by Summary only when RateMode is neither average bitrate nor target size.
    /// </summary>
    public int Quality { get; set; } = 22;
    public int AudioBitrate { get; set; } = 192;
    public bool UseHardwareAcceleration { get; set; } = true;
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; } = true;
    public HdrHandling HdrHandling { get; set; }
    public EncodingRateMode RateMode { get; set; }
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }

    /// <summary>One line: preset · resolution · frame rate · rate control · audio bitrate.</summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            // An id that is not in the catalog shows as the raw id instead of failing.
            var preset = PresetCatalog.All.FirstOrDefault(value => value.Id == BasePresetId);
            var rate = RateMode switch
            {
                EncodingRateMode.AverageBitrate => T("{0} kbps video", VideoBitrateKbps),
                EncodingRateMode.TargetSize => T("{0} MB target", TargetSizeMb),
                _ => T("Quality {0}", Quality)
            };
            // For example: "MP4 name · Same as source · Same as source · Quality 22 · 192 kbps
            // audio". An AudioBitrate of 0 shows as the source audio bitrate.
            return string.Join(" · ", preset?.Name ?? BasePresetId, T(Resolution), T(FrameRate), rate,
                AudioBitrate > 0 ? T("{0} kbps audio", AudioBitrate) : T("Source audio bitrate"));
        }
    }

    /// <summary>
    /// Gives a fresh Id and a ModifiedUtc of now, because those come from the defaults.
    /// </summary>
    public static CustomPresetProfile FromSettings(string name, ConversionSettings settings) => new()
    {
        Name = name,
        BasePresetId = settings.Preset.Id,
        Resolution = settings.Resolution,
        FrameRate = settings.FrameRate,
        Quality = settings.Quality,
        AudioBitrate = settings.AudioBitrate,
        UseHardwareAcceleration = settings.UseHardwareAcceleration,
        PreserveMetadata = settings.PreserveMetadata,
        PreserveAllTracks = settings.PreserveAllTracks,
        HdrHandling = settings.HdrHandling,
        RateMode = settings.RateMode,
        VideoBitrateKbps = settings.VideoBitrateKbps,
        TargetSizeMb = settings.TargetSizeMb,
        TwoPass = settings.TwoPass
    };

    public ConversionSettings ToSettings(string outputDirectory, JoinStrategy joinStrategy) => new()
    {
        Preset = PresetCatalog.All.First(preset => preset.Id == BasePresetId),
        OutputDirectory = outputDirectory,
        Resolution = Resolution,
        FrameRate = FrameRate,
        Quality = Quality,
        AudioBitrate = AudioBitrate,
        UseHardwareAcceleration = UseHardwareAcceleration,
        PreserveMetadata = PreserveMetadata,
        PreserveAllTracks = PreserveAllTracks,
        HdrHandling = HdrHandling,
        RateMode = RateMode,
        VideoBitrateKbps = VideoBitrateKbps,
        TargetSizeMb = TargetSizeMb,
        TwoPass = TwoPass,
        JoinStrategy = joinStrategy
    };

    /// <summary>
    /// Formats through the current localization, so Summary follows a language change the next time
    /// it is read.
    /// </summary>
    private static string T(string english, params object[] args) => LocalizationService.Current.Text(english, args);
}
