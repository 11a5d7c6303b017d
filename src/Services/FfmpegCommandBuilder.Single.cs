/*
 * Turns one queued item and its settings into a single ffmpeg invocation. Inputs are appended in a
 * fixed order: the source first, then an optional watermark image, an external subtitle file and a
 * chapter metadata file. A running counter gives each input its index, so later -map options can
 * refer to it. Video mapping and filters come next, then audio, subtitles and preserved streams,
 * encoder options, and container and metadata flags. Finally, the final and temporary paths are
 * chosen and the job is completed with a manifest of the expected stream counts.
 */
using FreeVideoConverter.Models;
using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Services;

public static partial class FfmpegCommandBuilder
{
    /// <summary>The ffmpeg job that converts one item with its edits.</summary>
    public static FfmpegJob Build(MediaItem item, ConversionSettings settings, HardwareCapabilities hardware)
    {
        // Validate runs before the output folder is created, so a validation exception leaves no
        // new folder behind.
        Validate(item, settings);
        Directory.CreateDirectory(settings.OutputDirectory);
        ConversionPreset preset = settings.Preset;
        // The GIF preset is recognised by its id; below, it turns off audio, subtitles, chapters
        // and preserved streams.
        bool gif = preset.Id == "gif";
        bool remux = preset.IsRemux;
        // videoOutput needs both a video-capable preset and a source that has video, so an audio
        // preset or an audio-only file skips every video step.
        bool videoOutput = preset.SupportsVideo && item.HasVideo;
        bool stillImage = IsStillImage(item.FilePath);

        TimeSpan start = item.TrimStart ?? TimeSpan.Zero;
        TimeSpan end = item.TrimEnd ?? item.Duration;
        // An empty or reversed trim range falls back to the whole item duration. Example:
        // TrimStart 10 s, no TrimEnd and Duration 60 s give an end of 60 s and a duration of 50 s.
        TimeSpan duration = end > start ? end - start : item.Duration;
        // A single still image has no inherent duration; give it a sensible slide length.
        if (duration <= TimeSpan.Zero && stillImage && videoOutput)
        {
            duration = TimeSpan.FromSeconds(5);
        }

        // -progress pipe:1 writes machine-readable progress to standard output every 0.25 s, and
        // -nostdin stops ffmpeg from reading the console.
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin",
            "-loglevel", "warning", "-progress", "pipe:1", "-stats_period", "0.25"
        };
        // Placed before -i, so ffmpeg seeks the input itself and the output starts at TrimStart.
        if (start > TimeSpan.Zero)
        {
            arguments.AddRange(["-ss", FormatTime(start)]);
        }
        if (stillImage && videoOutput)
        {
            arguments.AddRange(["-loop", "1"]);
        }
        // -t is written only for an end trim or a still image, so an untrimmed video runs to its
        // own end; with -loop 1, this -t is what ends the still image.
        if (duration > TimeSpan.Zero && (item.TrimEnd.HasValue || stillImage))
        {
            arguments.AddRange(["-t", FormatTime(duration)]);
        }
        arguments.AddRange(["-i", item.FilePath]);
        // Index 0 is the source; nextInput always holds the index that the next appended input
        // will receive.
        int nextInput = 1;

        // Remuxed output gets no video filters, so no watermark is added to it either.
        bool watermark = videoOutput && !remux && item.HasWatermark;
        if (watermark)
        {
            AddWatermarkInput(arguments, item.WatermarkPath!);
            nextInput++;
        }

        int? subtitleInput = null;
        if (videoOutput && HasEmbeddedSubtitleTrack(item))
        {
            // The subtitle file gets the same input seek as the source, so both inputs start from
            // the same trimmed point.
            if (start > TimeSpan.Zero)
            {
                arguments.AddRange(["-ss", FormatTime(start)]);
            }
            arguments.AddRange(["-i", item.SubtitlePath!]);
            subtitleInput = nextInput++;
        }

        var auxiliaryPaths = new List<string>();
        // Chapters need video output, a non-GIF preset, metadata preservation and a container that
        // supports them. Otherwise the list is empty and no metadata input is added.
        IReadOnlyList<MediaChapter> chapters = videoOutput && !gif && settings.PreserveMetadata && SupportsChapters(preset.Extension)
            ? BuildAdjustedChapters(item, TimeSpan.Zero)
            : [];
        int? chapterMetadataInput = null;
        if (chapters.Count > 0)
        {
            // The chapter file is written into the output folder and recorded in auxiliaryPaths,
            // which is handed to CompleteJob with the job.
            string chapterMetadata = CreateChapterMetadata(chapters, settings.OutputDirectory);
            auxiliaryPaths.Add(chapterMetadata);
            arguments.AddRange(["-f", "ffmetadata", "-i", chapterMetadata]);
            chapterMetadataInput = nextInput++;
        }

        // preserveHdr is false for a remux, so neither the encoder swap nor the HDR output tags
        // below apply to it.
        bool preserveHdr = videoOutput && !remux && ResolveHdrHandling(item, settings) == HdrHandling.Preserve;
        string encoder = "none";
        if (videoOutput)
        {
            List<string> videoFilters = remux ? [] : BuildVideoFilters(item, settings, gif);
            // With a watermark, the whole video chain becomes one filter graph whose result is
            // labelled [vout] and mapped by that label. Otherwise, the first video stream of input
            // 0 is mapped, with -vf added only when there are filters.
            if (watermark)
            {
                arguments.AddRange([
                    "-filter_complex",
                    BuildSingleWatermarkComplex(videoFilters, item, ResolveOutputWidth(item, settings, gif)),
                    "-map", "[vout]"
                ]);
            }
            else
            {
                arguments.AddRange(["-map", "0:v:0"]);
                if (videoFilters.Count > 0)
                {
                    arguments.AddRange(["-vf", string.Join(',', videoFilters)]);
                }
            }
        }

        string? audioEncoder = gif ? null : preset.AudioEncoder;
        // GIF output and presets without an audio encoder map no audio. Otherwise, the tracks
        // follow the item's selection and PreserveAllTracks.
        List<MappedTrack> audioTracks = audioEncoder is null
            ? []
            : ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks);
        if (!preset.SupportsVideo && audioTracks.Count > 1)
        {
            // Audio formats carry one track.
            audioTracks.RemoveRange(1, audioTracks.Count - 1);
        }
        AddTrackMaps(arguments, 0, "a", audioTracks);
        // As on the video side, a remux gets no audio filters; the filters receive the trimmed
        // duration.
        if (audioTracks.Count > 0 && !remux)
        {
            List<string> audioFilters = BuildAudioFilters(item, duration);
            if (audioFilters.Count > 0)
            {
                arguments.AddRange(["-af", string.Join(',', audioFilters)]);
            }
        }

        // Source subtitle tracks are carried only into MKV, MP4, MOV or M4V and only when all
        // tracks are preserved. Selected tracks are then resolved with the preserve flag forced
        // on.
        List<MappedTrack> subtitleTracks = videoOutput && !gif && settings.PreserveAllTracks &&
                                           preset.Extension is ".mkv" or ".mp4" or ".mov" or ".m4v"
            ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true)
            : [];
        if (videoOutput && !gif)
        {
            AddPreservedAuxiliaryStreams(arguments, settings, preset.Extension, subtitleTracks);
        }
        AddEmbeddedSubtitleTrack(arguments, item, preset.Extension, subtitleInput, subtitleTracks.Count);
        if (subtitleInput is not null && duration > TimeSpan.Zero)
        {
            // The subtitle input is read whole: keep only the cues inside the kept range, and the file that long.
            arguments.AddRange(["-ss", "0", "-t", FormatTime(duration)]);
        }

        if (videoOutput)
        {
            encoder = ResolveVideoEncoder(preset.VideoEncoder, settings, hardware);
            if (preserveHdr && IsHardwareEncoder(encoder))
            {
                // Use a software HDR-capable encoder when the user asked to preserve HDR.
                encoder = preset.VideoEncoder;
            }
            AddVideo(arguments, encoder, settings, duration, preserveHdr);
        }
        // Passing a null encoder when no audio track is mapped keeps audio encoding options off
        // the command line.
        AddAudio(arguments, audioTracks.Count > 0 ? audioEncoder : null, settings.AudioBitrate);
        AddMappedTrackMetadata(arguments, audioTracks.Select(track => track.Metadata).ToArray(), "a", settings.PreserveMetadata);
        AddMappedTrackMetadata(arguments, subtitleTracks.Select(track => track.Metadata).ToArray(), "s", settings.PreserveMetadata);
        if (videoOutput && !remux && IsHdr(item))
        {
            AddHdrOutputTags(arguments, item, preserveHdr ? HdrHandling.Preserve : HdrHandling.ToneMapToSdr);
        }
        // +faststart moves the MP4 or MOV index to the front of the file, so playback can begin
        // before the whole file is read.
        if (preset.Extension is ".mp4" or ".mov")
        {
            arguments.AddRange(["-movflags", "+faststart"]);
        }
        // Global metadata is copied from input 0 or dropped with -1. Chapters come from the
        // metadata input when one was added; otherwise -1 stops the source's chapters from being
        // copied.
        arguments.AddRange(["-map_metadata", settings.PreserveMetadata ? "0" : "-1"]);
        arguments.AddRange(["-map_chapters", chapterMetadataInput?.ToString(CultureInfo.InvariantCulture) ?? "-1"]);

        // A blank item title falls back to the source's file name without its extension.
        string baseName = string.IsNullOrWhiteSpace(item.Title) ? Path.GetFileNameWithoutExtension(item.FilePath) : item.Title;
        string finalPath = OutputPathService.CreateAvailableNamedPath(settings.OutputDirectory, baseName, preset.Extension);
        // ffmpeg writes to a temporary path derived from the final path, and CompleteJob receives
        // both paths.
        string temporaryPath = OutputPathService.CreateTemporaryPath(finalPath);
        // The expected counts are: one video stream or none; the mapped audio tracks; the source
        // subtitles plus one for an added subtitle file; attachments only for MKV with all tracks
        // preserved; and the chapters.
        var manifest = new StreamManifest(
            videoOutput ? 1 : 0,
            audioTracks.Count,
            subtitleTracks.Count + (subtitleInput is null ? 0 : 1),
            videoOutput && !gif && settings.PreserveAllTracks && preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
                ? item.AttachmentTrackCount : 0,
            chapters.Count);
        return CompleteJob(
            item.FilePath,
            finalPath,
            temporaryPath,
            arguments,
            duration,
            encoder,
            settings,
            auxiliaryPaths,
            manifest);
    }

    /// <summary>Settings for a short sample: constant quality in one pass, whatever the queue uses.</summary>
    public static ConversionSettings CreateSampleSettings(ConversionSettings settings) => new()
    {
        Preset = settings.Preset,
        OutputDirectory = settings.OutputDirectory,
        Resolution = settings.Resolution,
        FrameRate = settings.FrameRate,
        Quality = settings.Quality,
        AudioBitrate = settings.AudioBitrate,
        UseHardwareAcceleration = settings.UseHardwareAcceleration,
        PreferredHardwareEncoder = settings.PreferredHardwareEncoder,
        PreserveMetadata = settings.PreserveMetadata,
        PreserveAllTracks = settings.PreserveAllTracks,
        HdrHandling = settings.HdrHandling,
        RateMode = EncodingRateMode.Quality,
        VideoBitrateKbps = settings.VideoBitrateKbps,
        TargetSizeMb = settings.TargetSizeMb,
        TwoPass = false,
        JoinFiles = settings.JoinFiles,
        JoinStrategy = settings.JoinStrategy
    };
}
