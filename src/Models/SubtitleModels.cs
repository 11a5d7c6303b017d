/*
 * Models an editable subtitle file: a document owns its cues and the single style they share.
 * Clone copies both, so edits to a copy leave the original untouched. Cue times are written and
 * read as HH:MM:SS.mmm in the invariant culture. The style is brought into valid ranges and colour
 * forms by Normalize before it is written out.
 */
using System.Globalization;

namespace FreeVideoConverter.Models;

public enum SubtitleFileFormat { SubRip, AdvancedSubStationAlpha }

/// <summary>How an edited subtitle reaches the output: as a selectable track or drawn into the picture.</summary>
public enum SubtitleOutputMode { EmbeddedTrack, BurnIntoVideo }

public enum SubtitlePosition { BottomLeft, BottomCenter, BottomRight, MiddleLeft, Center, MiddleRight, TopLeft, TopCenter, TopRight }

/// <summary>An editable subtitle file: its cues and the one style every cue is drawn with.</summary>
public sealed class SubtitleDocument
{
    public List<SubtitleCue> Cues { get; } = [];
    public SubtitleStyle Style { get; set; } = new();
    public SubtitleFileFormat Format { get; set; }
    public string? SourcePath { get; set; }

    public SubtitleDocument Clone()
    {
        // Style with { } copies the style record, so changing the clone's style properties does
        // not reach the original; each cue is copied as well.
        var clone = new SubtitleDocument { Style = Style with { }, Format = Format, SourcePath = SourcePath };
        clone.Cues.AddRange(Cues.Select(cue => cue.Clone()));
        return clone;
    }
}

public sealed class SubtitleCue
{
    /// <summary>
    /// TryParseExact tries these in order: first with one to three fraction digits after the
    /// seconds, then whole seconds only.
    /// </summary>
    private static readonly string[] TimeFormats = ["h\\:mm\\:ss\\.FFF", "h\\:mm\\:ss"];

    /// <summary>
    /// Clone keeps the Id, so a copied cue can still be matched to the cue it came from.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public string Text { get; set; } = string.Empty;
    public string StyleName { get; set; } = "Default";

    public SubtitleCue Clone() => new() { Id = Id, Start = Start, End = End, Text = Text, StyleName = StyleName };

    /// <summary>Formats a time as HH:MM:SS.mmm.</summary>
    public static string FormatTime(TimeSpan value) =>
        $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";

    /// <summary>Reads a non-negative time typed as HH:MM:SS.mmm (the milliseconds may be left out).</summary>
    public static bool TryParseTime(string? text, out TimeSpan value)
    {
        // For null or blank text the parse is never tried and value stays zero. Example: "1:02:03"
        // matches the second format; "1:02:03.5" matches the first and gives 500 ms.
        value = TimeSpan.Zero;
        return !string.IsNullOrWhiteSpace(text)
            && TimeSpan.TryParseExact(text.Trim(), TimeFormats, CultureInfo.InvariantCulture, out value)
            && value >= TimeSpan.Zero;
    }
}

/// <summary>
/// The defaults equal what Normalize substitutes for unusable values, so a fresh style passes
/// through Normalize unchanged. For instance, Normalize turns a font size of 300 into 200, and a
/// size of 0 or NaN into 42.
/// </summary>
public sealed record SubtitleStyle
{
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 42;
    public string PrimaryColor { get; set; } = "#FFFFFF";
    public string OutlineColor { get; set; } = "#000000";
    public double OutlineWidth { get; set; } = 2;
    public double ShadowDepth { get; set; } = 1;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public SubtitlePosition Position { get; set; } = SubtitlePosition.BottomCenter;
    public int MarginHorizontal { get; set; } = 24;
    public int MarginVertical { get; set; } = 28;

    /// <summary>Returns a copy that can be written as an ASS style: known font, sizes in range, colors as #RRGGBB.</summary>
    public SubtitleStyle Normalize() => this with
    {
        FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? "Arial" : FontFamily.Trim(),
        FontSize = double.IsFinite(FontSize) && FontSize > 0 ? Math.Clamp(FontSize, 8, 200) : 42,
        PrimaryColor = NormalizeColor(PrimaryColor, "#FFFFFF"),
        OutlineColor = NormalizeColor(OutlineColor, "#000000"),
        OutlineWidth = double.IsFinite(OutlineWidth) ? Math.Clamp(OutlineWidth, 0, 20) : 2,
        ShadowDepth = double.IsFinite(ShadowDepth) ? Math.Clamp(ShadowDepth, 0, 20) : 1,
        Position = Enum.IsDefined(Position) ? Position : SubtitlePosition.BottomCenter,
        MarginHorizontal = Math.Clamp(MarginHorizontal, 0, 1000),
        MarginVertical = Math.Clamp(MarginVertical, 0, 1000)
    };

    /// <summary>
    /// Accepts exactly six hex digits, with or without a leading # and surrounding spaces. Anything
    /// else, such as a three-digit shorthand or an eight-digit value with alpha, gives the
    /// fallback. Example: " ff8800" becomes "#FF8800".
    /// </summary>
    private static string NormalizeColor(string? value, string fallback)
    {
        var hex = (value ?? string.Empty).Trim().TrimStart('#');
        return hex.Length == 6 && hex.All(Uri.IsHexDigit) ? "#" + hex.ToUpperInvariant() : fallback;
    }
}
