using System;
using System.Collections.Generic;
using System.Linq;

namespace FreeVideoConverter.Models;

/// <summary>
/// Ein Title aus MakeMKV-Disc-Info. Tracks tragen Pro-Track-Metadaten aus
/// MakeMKV (Language, Codec, IsDefault, IsForced). Audio- und Subtitle-Listen
/// werden bei jedem Zugriff aus Tracks gefiltert.
/// </summary>
public sealed record DiscSourceTitle(
    string Id,
    int Number,
    string Name,
    TimeSpan Duration,
    IReadOnlyList<DiscSourceSegment> Segments,
    IReadOnlyList<DiscSourceChapter> Chapters,
    IReadOnlyList<DiscSourceTrack> Tracks,
    bool IsMainFeature,
    string ControlFile,
    int AngleCount = 1)
{
    /// <summary>Tracks mit Kind == Audio, bei jedem Zugriff neu gefiltert.</summary>
    public IReadOnlyList<DiscSourceTrack> AudioTracks => Tracks.Where(track => track.Kind == DiscSourceTrackKind.Audio).ToArray();

    /// <summary>Tracks mit Kind == Subtitle.</summary>
    public IReadOnlyList<DiscSourceTrack> SubtitleTracks => Tracks.Where(track => track.Kind == DiscSourceTrackKind.Subtitle).ToArray();
}
