/*
 * Describes preset-browser entries and the browser's saved preferences. A descriptor pairs a
 * built-in preset with an optional custom profile. When a profile is present, it supplies both the
 * display name and the settings. The search text mixes the profile with its base preset, so a
 * custom entry is also found by the base preset's own terms.
 */
namespace FreeVideoConverter.Models;

/// <summary>One entry of the preset browser: a built-in preset or a custom profile on top of one.</summary>
public sealed record PresetDescriptor(
    string CatalogKey,
    ConversionPreset Preset,
    string Category,
    bool IsCustom,
    CustomPresetProfile? CustomProfile,
    bool IsAvailable,
    string AvailabilityReason,
    bool IsFavorite,
    DateTimeOffset? LastUsedUtc)
{
    /// <summary>
    /// A custom profile's name replaces the preset's own for display, while SearchDocument still
    /// includes Preset.Name.
    /// </summary>
    public string Name => CustomProfile?.Name ?? Preset.Name;

    /// <summary>The text that the browser's search matches.</summary>
    public string SearchDocument => string.Join(' ', Name, Preset.Name, Preset.Description, Preset.Extension,
        Preset.VideoEncoder, Preset.AudioEncoder, Preset.DefaultResolution, Preset.DefaultFrameRate, Preset.SearchTerms,
        Preset.QualitySemantics, Preset.SizeSemantics, Category, CustomProfile?.Summary);

    /// <summary>
    /// Without a custom profile, every value comes from the preset defaults. Hardware acceleration
    /// is switched on only when the preset names a required hardware encoder.
    /// </summary>
    public ConversionSettings CreateSettings(string outputDirectory, JoinStrategy joinStrategy) =>
        CustomProfile?.ToSettings(outputDirectory, joinStrategy) ?? new ConversionSettings
        {
            Preset = Preset,
            OutputDirectory = outputDirectory,
            Resolution = Preset.DefaultResolution,
            FrameRate = Preset.DefaultFrameRate,
            Quality = Preset.DefaultQuality,
            AudioBitrate = Preset.DefaultAudioBitrate,
            UseHardwareAcceleration = Preset.RequiredHardwareEncoder is not null,
            RateMode = Preset.DefaultRateMode,
            VideoBitrateKbps = Preset.DefaultVideoBitrateKbps,
            TargetSizeMb = Preset.DefaultTargetSizeMb,
            TwoPass = Preset.DefaultTwoPass,
            JoinStrategy = joinStrategy
        };
}

/// <summary>The preset browser's saved favourites and last-use times, by catalogue key.</summary>
public sealed record PresetCatalogPreferencesSnapshot(
    IReadOnlySet<string> Favorites,
    IReadOnlyDictionary<string, DateTimeOffset> Recent);
