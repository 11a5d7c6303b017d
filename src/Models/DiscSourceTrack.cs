namespace FreeVideoConverter.Models;

/// <summary>
/// Track ein er MakeMKV-Titles. Codec-Beschreibung kommt direkt aus MakeMKV
/// (z. B. "TrueHD + Atmos", "DTS-HD MA", "PGS").
/// </summary>
public sealed record DiscSourceTrack(
    DiscSourceTrackKind Kind,
    int LogicalIndex,
    int? StreamId,
    string Codec,
    string Language,
    bool IsDefault,
    bool? IsForced,
    bool IsSecondary = false,
    int? Channels = null,
    int? SampleRate = null);
