/*
 * Copies chosen groups of edits from one media item onto a set of other items and reports how many
 * targets it changed and how many had video settings or track selections skipped. Apply walks each
 * target once and handles each option group in turn, so groups are independent and a skip in one
 * group does not stop the others. Times and crop edges are rescaled to each target's own duration
 * and frame size by the private helpers, and settings that need a video or audio stream are
 * dropped or zeroed on targets without one.
 */
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Counts, not item lists: ChangedItems counts every target that was visited, including those where
/// some groups were skipped.
/// </summary>
public sealed record BatchEditResult(int ChangedItems, int SkippedVideoSettings, int SkippedTrackSelections);

/// <summary>The groups of edits that a batch apply copies from the source item.</summary>
public sealed class BatchEditOptions
{
    public bool TrimAndSegments { get; init; }
    public bool Picture { get; init; }
    public bool Watermark { get; init; }
    public bool AudioAndSubtitles { get; init; }
    public bool Effects { get; init; }
    public bool Tracks { get; init; }
    public bool OutputProfile { get; init; }
}

public static class BatchEditService
{
    /// <summary>
    /// Targets that match the source are skipped, and when several targets share an Id only the
    /// first is edited, so a repeated item is never edited twice.
    /// </summary>
    public static BatchEditResult Apply(MediaItem source, IEnumerable<MediaItem> targets, BatchEditOptions options)
    {
        var changed = 0;
        var skippedVideo = 0;
        var skippedTracks = 0;
        foreach (var target in targets.Where(item => item != source).DistinctBy(item => item.Id))
        {
            if (options.TrimAndSegments)
            {
                // Trim points are clamped to the target's length; for example, a 10 s to 50 s trim
                // on a 30 s target becomes 10 s to 30 s.
                target.TrimStart = ClampTime(source.TrimStart, target.Duration);
                target.TrimEnd = ClampTime(source.TrimEnd, target.Duration);
                // When clamping collapses the range, for example both points landing on the end of
                // a shorter target, only the end is cleared, so the start still applies.
                if (target.TrimStart is { } trimStart && target.TrimEnd is { } trimEnd && trimEnd <= trimStart) target.TrimEnd = null;
                target.Segments.Clear();
                foreach (var segment in source.Segments)
                {
                    // A missing segment start means the beginning and a missing end means the
                    // target's full duration. A segment from 40 s to 60 s on a 30 s target clamps
                    // to 30 s to 30 s and is not added.
                    var start = ClampTime(segment.Start, target.Duration) ?? TimeSpan.Zero;
                    var end = ClampTime(segment.End, target.Duration) ?? target.Duration;
                    if (end > start) target.Segments.Add(new MediaSegment { Name = segment.Name, Start = start, End = end });
                }
            }

            if ((options.Picture || options.Watermark || options.Effects) && target.HasVideo)
            {
                if (options.Picture)
                {
                    target.Rotation = source.Rotation;
                    // Crop edges are scaled by the ratio of frame sizes, not copied as pixels: 100
                    // px of a 1920-wide source becomes round(100 / 1920 × 1280) = 67 px on a
                    // 1280-wide target.
                    target.CropLeft = ScaleEdge(source.CropLeft, source.Width, target.Width);
                    target.CropRight = ScaleEdge(source.CropRight, source.Width, target.Width);
                    target.CropTop = ScaleEdge(source.CropTop, source.Height, target.Height);
                    target.CropBottom = ScaleEdge(source.CropBottom, source.Height, target.Height);
                }
                if (options.Watermark)
                {
                    target.WatermarkPath = source.WatermarkPath;
                    target.WatermarkPlacement = source.WatermarkPlacement;
                    target.WatermarkX = source.WatermarkX;
                    target.WatermarkY = source.WatermarkY;
                    target.WatermarkScalePercent = source.WatermarkScalePercent;
                    target.WatermarkOpacityPercent = source.WatermarkOpacityPercent;
                }
                if (options.Effects)
                {
                    target.Deinterlace = source.Deinterlace;
                    target.Detelecine = source.Detelecine;
                    target.DenoiseStrength = source.DenoiseStrength;
                    target.DebandStrength = source.DebandStrength;
                    target.SharpenStrength = source.SharpenStrength;
                    target.Brightness = source.Brightness;
                    target.Contrast = source.Contrast;
                    target.Saturation = source.Saturation;
                    target.Gamma = source.Gamma;
                    target.HueDegrees = source.HueDegrees;
                    target.Grayscale = source.Grayscale;
                    target.FadeInSeconds = source.FadeInSeconds;
                    target.FadeOutSeconds = source.FadeOutSeconds;
                }
            }
            else if (options.Picture || options.Watermark || options.Effects)
            {
                skippedVideo++;
            }

            if (options.AudioAndSubtitles)
            {
                // Audio processing is switched off and gain reset to 0 on targets with no audio
                // stream, and burned-in subtitles need a video stream.
                target.NormalizeAudio = source.NormalizeAudio && target.HasAudio;
                target.AudioGainDb = target.HasAudio ? source.AudioGainDb : 0;
                target.AudioNoiseReduction = source.AudioNoiseReduction && target.HasAudio;
                target.AudioCompressor = source.AudioCompressor && target.HasAudio;
                target.SubtitlePath = source.SubtitlePath;
                target.BurnSubtitles = source.BurnSubtitles && target.HasVideo;
                target.SubtitleLanguage = source.SubtitleLanguage;
                target.SubtitleTitle = source.SubtitleTitle;
                target.SubtitleDefault = source.SubtitleDefault;
                target.SubtitleForced = source.SubtitleForced;
            }

            if (options.Tracks)
            {
                // Indexes are only meaningful when both inputs enumerate the same streams in the same order.
                if (source.AudioTracks.Count != target.AudioTracks.Count || source.SubtitleTracks.Count != target.SubtitleTracks.Count)
                {
                    skippedTracks++;
                }
                else
                {
                    ReplaceTracks(target.AudioTracks, source.AudioTracks);
                    ReplaceTracks(target.SubtitleTracks, source.SubtitleTracks);
                }
            }

            // A new options object is built, so later changes to the target's profile do not alter
            // the source's.
            if (options.OutputProfile) target.JobOptions = Clone(source.JobOptions);
            // Raised for every visited target, even when all requested groups were skipped.
            target.NotifyEditSummary();
            changed++;
        }
        return new(changed, skippedVideo, skippedTracks);
    }

    /// <summary>
    /// Non-positive inputs give no crop, and the result is kept at least 2 px below the target
    /// dimension.
    /// </summary>
    private static int ScaleEdge(int value, int sourceDimension, int targetDimension) =>
        value <= 0 || sourceDimension <= 0 || targetDimension <= 0
            ? 0
            : Math.Clamp((int)Math.Round(value / (double)sourceDimension * targetDimension), 0, Math.Max(0, targetDimension - 2));
    /// <summary>
    /// Null passes through. With an unknown or zero duration only negative values are raised to
    /// zero, because there is no upper bound to clamp against.
    /// </summary>
    private static TimeSpan? ClampTime(TimeSpan? value, TimeSpan duration) => value is null
        ? null
        : duration <= TimeSpan.Zero
            ? value < TimeSpan.Zero ? TimeSpan.Zero : value
            : TimeSpan.FromTicks(Math.Clamp(value.Value.Ticks, 0, duration.Ticks));
    private static void ReplaceTracks(List<MediaTrackMetadata> target, List<MediaTrackMetadata> source)
    {
        // Keep each target's detected codec; the caller has checked that the track counts match.
        for (int index = 0; index < target.Count; index++) target[index] = source[index] with { Codec = target[index].Codec };
    }
    /// <summary>
    /// Copies each listed setting into a fresh instance; a null profile stays null.
    /// </summary>
    private static JobConversionOptions? Clone(JobConversionOptions? source) => source is null ? null : new()
    {
        PresetId = source.PresetId, OutputDirectory = source.OutputDirectory, Resolution = source.Resolution, FrameRate = source.FrameRate,
        Quality = source.Quality, AudioBitrate = source.AudioBitrate, UseHardwareAcceleration = source.UseHardwareAcceleration,
        PreferredHardwareEncoder = source.PreferredHardwareEncoder,
        PreserveMetadata = source.PreserveMetadata, PreserveAllTracks = source.PreserveAllTracks, HdrHandling = source.HdrHandling,
        RateMode = source.RateMode, VideoBitrateKbps = source.VideoBitrateKbps, TargetSizeMb = source.TargetSizeMb, TwoPass = source.TwoPass,
        TargetSizeTolerancePercent = source.TargetSizeTolerancePercent, TargetSizeMaximumAttempts = source.TargetSizeMaximumAttempts
    };
}
