/*
 * Records for stream counts, a lossless-join verdict with its reason, and a target-size encoding
 * plan with a tolerance band.
 */
using System.IO;
namespace FreeVideoConverter.Services;

/// <summary>Stream and chapter counts of a media file.</summary>
public sealed record StreamManifest(int VideoTracks, int AudioTracks, int SubtitleTracks, int AttachmentTracks, int Chapters);
public sealed record LosslessJoinDecision(bool Compatible, string Reason);
public sealed record TargetSizePlan(long TargetBytes, double ToleranceFraction, int VideoBitrateKbps, int MaximumAttempts)
{
    /// <summary>
    /// Floor and Ceiling round outward, so a target of 100,000,000 at tolerance 0.05 accepts
    /// 95,000,000 through 105,000,000 inclusive.
    /// </summary>
    public long MinimumBytes => (long)Math.Floor(TargetBytes * (1.0 - ToleranceFraction));
    public long MaximumBytes => (long)Math.Ceiling(TargetBytes * (1.0 + ToleranceFraction));
    public bool Contains(long actualBytes) => actualBytes >= MinimumBytes && actualBytes <= MaximumBytes;
}
