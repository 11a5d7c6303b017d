/*
 * Defines the display names of preset groups as string constants and lists them in a fixed order
 * through All, so callers can group and sort presets by category.
 */
using System.Collections.Generic;

namespace FreeVideoConverter.Models;

/// <summary>
/// Canonical order and naming for preset groups.
/// </summary>
public static class PresetCategories
{
    public const string General = "General";
    public const string WebCreator = "Web & creator";
    public const string SocialTargetSize = "Social & target size";
    public const string Devices = "Devices";
    public const string Hardware = "Hardware acceleration";
    public const string Production = "Production";
    public const string Audio = "Audio";
    public const string Legacy = "Legacy";

    /// <summary>
    /// All holds each of the eight constants once, in display order; a new category must be added
    /// both as a constant and here, or All will not include it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        General,
        WebCreator,
        SocialTargetSize,
        Devices,
        Hardware,
        Production,
        Audio,
        Legacy,
    ];
}
