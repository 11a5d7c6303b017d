/*
 * Turns media items and conversion settings into ffmpeg argument lists wrapped in FfmpegJob
 * records. It covers DVD and Blu-ray authoring titles, joins of several clips (by stream copy or
 * by re-encoding through one filter graph) and target-size retries. The join builders validate
 * every item, resolve the selected tracks, build filter chains with BuildVideoFilters and
 * BuildAudioFilters, add encoder options through AddVideo and AddAudio, and finish in CompleteJob,
 * which prepares two-pass logs and a size plan and appends the -y temporary output last. Concat
 * lists and chapter metadata are written as hidden files in the output folder and handed back as
 * auxiliary paths. Input numbering matters throughout, because every -i added shifts the numbers
 * that filter labels and -map specifiers refer to.
 */
using FreeVideoConverter.Models;
using System.Globalization;
using System.IO;
using System.Text;

namespace FreeVideoConverter.Services;

public static partial class FfmpegCommandBuilder
{
    /// <summary>
    /// Builds an MPEG-2/AC-3 program stream for DVD authoring in four steps. It runs the general
    /// Build path with a one-off preset, removes the base job's trailing output pair, and appends a
    /// delivery filter chain to whatever video filtering that job produced. It then adds DVD
    /// encoder and muxer options and a fresh temporary output. Every other field of the returned
    /// job comes from the base job.
    /// </summary>
    public static FfmpegJob BuildDvdTitle(
        MediaItem item,
        string finalPath,
        bool pal,
        bool widescreen,
        int videoBitrateKbps)
    {
        // Resolved to an absolute path so the directory creation here and the temporary path
        // derived later both start from the same location, whatever the current directory is.
        finalPath = Path.GetFullPath(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        // A preset used only by this build. It selects mpeg2video video and ac3 audio with an .mpg
        // extension, and its id differs between PAL and NTSC.
        var dvdPreset = new ConversionPreset(
            pal ? "dvd-author-pal" : "dvd-author-ntsc",
            "DVD-Video",
            "DVD-Video authoring title",
            ".mpg",
            "mpeg2video",
            "ac3",
            5,
            192,
            true,
            false,
            "Same as source",
            "Same as source",
            "General",
            EncodingRateMode.Quality,
            4000,
            700,
            false,
            "Balanced constant quality",
            "Variable size; quality controlled",
            null,
            "");

        // Forces average-bitrate mode with the requested rate clamped to 1500–8000 kbit/s (9500
        // becomes 8000, 1000 becomes 1500). HDR is tone-mapped to SDR, with no hardware, metadata
        // or extra tracks. Resolution and frame rate stay at the source values because the
        // delivery chain below sets the final size and rate itself.
        var settings = new ConversionSettings
        {
            Preset = dvdPreset,
            OutputDirectory = Path.GetDirectoryName(finalPath)!,
            Resolution = "Same as source",
            FrameRate = "Same as source",
            Quality = 5,
            AudioBitrate = 192,
            UseHardwareAcceleration = false,
            PreserveMetadata = false,
            PreserveAllTracks = false,
            HdrHandling = HdrHandling.ToneMapToSdr,
            RateMode = EncodingRateMode.AverageBitrate,
            VideoBitrateKbps = Math.Clamp(videoBitrateKbps, 1500, 8000)
        };

        FfmpegJob baseJob = Build(item, settings, HardwareCapabilities.None);
        // Keeps all but the last two base arguments, which this method replaces with its own -y
        // and temporary path at the very end. Math.Max keeps the Take count at zero when the list
        // is shorter than two.
        var arguments = baseJob.Arguments.Take(Math.Max(0, baseJob.Arguments.Count - 2)).ToList();

        // Square-pixel working sizes: PAL 768×576 or 1024×576, NTSC 640×480 or 854×480, for 4:3 or
        // 16:9. The picture is fitted and padded at this size, then squeezed to the 720-pixel DVD
        // width, and setdar records the display aspect so players stretch it back out.
        int height = pal ? 576 : 480;
        int width = widescreen ? pal ? 1024 : 854 : pal ? 768 : 640;
        // NTSC uses the exact rational 30000/1001 rather than a rounded 29.97 so frame timing does
        // not drift over a long title.
        string frameRate = pal ? "25" : "30000/1001";
        string aspect = widescreen ? "16:9" : "4:3";
        // Example, NTSC widescreen from a 1920×1080 source: scale fits it within 854×480, and pad
        // centres it on an 854×480 black canvas. The second scale makes it 720×480, and setsar=1
        // with setdar=16:9 marks it for widescreen display. fps and yuv420p then match the MPEG-2
        // title.
        string delivery =
            $"scale={width}:{height}:force_original_aspect_ratio=decrease:flags=lanczos," +
            $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,scale=720:{height}:flags=lanczos," +
            $"setsar=1,setdar={aspect},fps={frameRate},format=yuv420p";

        // When the base arguments contain a filter graph, the delivery chain is attached to the
        // graph's [vout] label as a new [vdisc] output. [vout] is the label
        // BuildSingleWatermarkComplex gives its result. Otherwise the chain is joined onto an
        // existing -vf chain or added as a new -vf.
        int complexIndex = arguments.FindIndex(value => value == "-filter_complex");
        if (complexIndex >= 0 && complexIndex + 1 < arguments.Count)
        {
            arguments[complexIndex + 1] += ";[vout]" + delivery + "[vdisc]";
            // Every -map of [vout] is redirected to [vdisc], so the encoder receives the
            // disc-shaped picture and not the graph's intermediate output.
            for (int i = 0; i < arguments.Count - 1; i++)
            {
                if (arguments[i] == "-map" && arguments[i + 1] == "[vout]")
                {
                    arguments[i + 1] = "[vdisc]";
                }
            }
        }
        else
        {
            int vfIndex = arguments.FindIndex(value => value == "-vf");
            if (vfIndex >= 0 && vfIndex + 1 < arguments.Count)
            {
                // Joined with a comma so the delivery steps run after the existing filters in the
                // same chain.
                arguments[vfIndex + 1] += "," + delivery;
            }
            else
            {
                arguments.AddRange(["-vf", delivery]);
            }
        }

        // The same 1500–8000 clamp as in the settings, so the -b:v written below agrees with the
        // bitrate the base build was given.
        int bitrate = Math.Clamp(videoBitrateKbps, 1500, 8000);
        // DVD encoder and muxer options. GOPs are short and closed (15 frames PAL, 18 NTSC) with
        // two B-frames, and the scene-cut threshold is high enough to stop extra keyframes. Peak
        // rate is 8000k with a 1835k buffer, and audio is 48 kHz stereo. The dvd muxer writes
        // 2048-byte packets to match the DVD sector size, at a 10080k mux rate.
        arguments.AddRange([
            "-g", pal ? "15" : "18",
            "-bf", "2",
            "-flags", "+cgop",
            "-sc_threshold", "1000000000",
            "-b:v", $"{bitrate}k",
            "-maxrate", "8000k",
            "-bufsize", "1835k",
            "-ar", "48000",
            "-ac", "2",
            "-aspect", aspect,
            "-packetsize", "2048",
            "-muxrate", "10080k",
            "-muxpreload", "0.4",
            "-muxdelay", "0.7",
            "-f", "dvd"
        ]);

        // A new temporary path is derived from the final path. The job's FinalPath and
        // TemporaryPath are overwritten so they match the file these arguments actually write.
        string temporaryPath = OutputPathService.CreateTemporaryPath(finalPath);
        arguments.AddRange(["-y", temporaryPath]);
        // A with-expression copy: duration, manifest, notes and the other fields come from the
        // base job unchanged, while EffectiveVideoEncoder is set to mpeg2video to describe this
        // title.
        return baseJob with
        {
            FinalPath = finalPath,
            TemporaryPath = temporaryPath,
            Arguments = arguments,
            EffectiveVideoEncoder = "mpeg2video"
        };
    }

    /// <summary>
    /// Uses the same reshaping approach as the DVD builder to produce an H.264 High-profile
    /// Matroska title. The title is 1920×1080 or 1280×720 at 23.976 fps with AC-3 audio at 448
    /// kbit/s. The requested video bitrate is clamped to 5000–25000 kbit/s, so 3000 becomes 5000.
    /// </summary>
    public static FfmpegJob BuildBluRayTitle(
        MediaItem item,
        string finalPath,
        bool fullHd,
        int videoBitrateKbps)
    {
        finalPath = Path.GetFullPath(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        var preset = new ConversionPreset(
            "bluray-author",
            "Blu-ray",
            "Blu-ray authoring title",
            ".mkv",
            "libx264",
            "ac3",
            20,
            448,
            true,
            false,
            "Same as source",
            "Same as source",
            "General",
            EncodingRateMode.Quality,
            4000,
            700,
            false,
            "Balanced constant quality",
            "Variable size; quality controlled",
            null,
            "");

        var settings = new ConversionSettings
        {
            Preset = preset,
            OutputDirectory = Path.GetDirectoryName(finalPath)!,
            Resolution = "Same as source",
            FrameRate = "Same as source",
            Quality = 20,
            AudioBitrate = 448,
            UseHardwareAcceleration = false,
            PreserveMetadata = false,
            PreserveAllTracks = false,
            HdrHandling = HdrHandling.ToneMapToSdr,
            RateMode = EncodingRateMode.AverageBitrate,
            VideoBitrateKbps = Math.Clamp(videoBitrateKbps, 5000, 25000)
        };

        FfmpegJob baseJob = Build(item, settings, HardwareCapabilities.None);
        // Removes the base output pair, which is re-added after the Blu-ray options.
        var arguments = baseJob.Arguments.Take(Math.Max(0, baseJob.Arguments.Count - 2)).ToList();

        int width = fullHd ? 1920 : 1280;
        int height = fullHd ? 1080 : 720;
        // Fits and pads to the chosen HD frame with square pixels, then forces 24000/1001 fps and
        // 8-bit 4:2:0. A 25 or 30 fps source is therefore converted by the fps filter dropping or
        // repeating frames.
        string delivery =
            $"scale={width}:{height}:force_original_aspect_ratio=decrease:flags=lanczos," +
            $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1,fps=24000/1001,format=yuv420p";

        // Splices the chain into a filter graph or -vf exactly as the DVD builder does, with the
        // [vout] map moved to [vdisc].
        int complexIndex = arguments.FindIndex(value => value == "-filter_complex");
        if (complexIndex >= 0 && complexIndex + 1 < arguments.Count)
        {
            arguments[complexIndex + 1] += ";[vout]" + delivery + "[vdisc]";
            for (int i = 0; i < arguments.Count - 1; i++)
            {
                if (arguments[i] == "-map" && arguments[i + 1] == "[vout]") arguments[i + 1] = "[vdisc]";
            }
        }
        else
        {
            int vfIndex = arguments.FindIndex(value => value == "-vf");
            if (vfIndex >= 0 && vfIndex + 1 < arguments.Count) arguments[vfIndex + 1] += "," + delivery;
            else arguments.AddRange(["-vf", delivery]);
        }

        // Uses Level 4.1 with a fixed 24-frame GOP, and keyint_min equal to -g with scene-cut
        // insertion disabled. This gives a keyframe roughly once a second at 23.976 fps.
        arguments.AddRange([
            "-profile:v", "high",
            "-level:v", "4.1",
            "-g", "24",
            "-keyint_min", "24",
            "-sc_threshold", "0",
            "-ar", "48000",
            "-ac", "2",
            "-f", "matroska"
        ]);

        string temporaryPath = OutputPathService.CreateTemporaryPath(finalPath);
        arguments.AddRange(["-y", temporaryPath]);
        return baseJob with { FinalPath = finalPath, TemporaryPath = temporaryPath, Arguments = arguments, EffectiveVideoEncoder = "libx264" };
    }

    /// <summary>
    /// Joins two or more items into one output. After the up-front rejections it asks
    /// EvaluateLosslessJoin whether stream copy is possible and, depending on JoinStrategy, returns
    /// a lossless job, throws, or builds an encoded join. In an encoded join each clip is its own
    /// input; the filter graph brings every clip onto one shared canvas, frame rate and audio
    /// format, then concatenates them. A video preset takes the main branch; an audio preset falls
    /// through to the audio-only branch at the end.
    /// </summary>
    public static FfmpegJob BuildJoined(
        IReadOnlyList<MediaItem> items,
        ConversionSettings settings,
        HardwareCapabilities hardware)
    {
        if (items.Count < 2)
        {
            throw new InvalidOperationException(
                L("Add at least two files to join."));
        }

        // Refuses any item that has an external subtitle file not being burned in. This check runs
        // before every other join check.
        if (items.Any(HasEmbeddedSubtitleTrack))
        {
            throw new InvalidOperationException(L("External editable subtitle tracks are currently supported for individual conversions only. Convert the clips first, or burn the subtitles before joining."));
        }

        if (settings.Preset.IsRemux)
        {
            throw new InvalidOperationException(
                L("Reliable joining of different inputs requires re-encoding. Choose an encoded preset instead of Remux."));
        }

        if (settings.Preset.Id == "gif")
        {
            throw new InvalidOperationException(L("Use a video preset to join files; GIF joining is not available in this build."));
        }

        // Every item first passes the single-conversion validation, so missing files, bad trims or
        // crops and unsupported HDR settings fail before the lossless decision is made.
        foreach (MediaItem item in items) Validate(item, settings);

        LosslessJoinDecision losslessDecision = EvaluateLosslessJoin(items, settings);
        // Strategy handling: LosslessOnly throws when copy is impossible, and Encode always skips
        // copy. Any other strategy uses copy when the decision allows it and otherwise falls
        // through to encoding.
        if (settings.JoinStrategy == JoinStrategy.LosslessOnly && !losslessDecision.Compatible)
        {
            throw new InvalidOperationException(L("Lossless join is unavailable: {0}", losslessDecision.Reason));
        }
        if (settings.JoinStrategy != JoinStrategy.Encode && losslessDecision.Compatible)
        {
            return BuildLosslessJoined(items, settings, losslessDecision);
        }

        // Only Auto records why the copy was not used. With Encode the note stays null because
        // encoding was requested outright.
        string? encodedFallbackNote = settings.JoinStrategy == JoinStrategy.Auto
            ? L("Encoded join was used because lossless stream copy was not compatible: {0}", losslessDecision.Reason)
            : null;

        bool videoOutput = settings.Preset.SupportsVideo;
        // With a video preset every item, images included, must report HasVideo. With an audio
        // preset every item must have audio instead.
        if (videoOutput && items.Any(item => !item.HasVideo))
        {
            throw new InvalidOperationException(
                L("Every item must contain video or be an image when joining to a video preset."));
        }
        if (!videoOutput && items.Any(item => !item.HasAudio))
        {
            throw new InvalidOperationException(
                L("Every item must contain audio when joining to an audio preset."));
        }

        // Per-item selected tracks, indexed like items. Without PreserveAllTracks each audio list
        // holds at most one track, and subtitle lists are empty.
        List<MappedTrack>[] selectedAudioTracks = items
            .Select(item => ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks))
            .ToArray();
        List<MappedTrack>[] selectedSubtitleTracks = items
            .Select(item => settings.PreserveAllTracks
                ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true)
                : [])
            .ToArray();
        // The number of audio tracks in the output: 0 when no clip has selected audio, 1 without
        // track preservation, otherwise the one shared per-clip count.
        int joinedAudioTrackCount = ResolveJoinedAudioTrackCount(selectedAudioTracks, settings, videoOutput);
        // Output audio metadata comes from the first item that has at least the joined number of
        // tracks. When none qualifies, for example with a joined count of 0, the array is empty.
        MediaTrackMetadata[] preservedAudioTracks = selectedAudioTracks
            .FirstOrDefault(tracks => tracks.Count >= joinedAudioTrackCount)?
            .Take(joinedAudioTrackCount).Select(track => track.Metadata).ToArray() ?? [];
        // Subtitle metadata is taken from the first item only; ValidateJoinedAuxiliaryStreams
        // below requires every item to have the same subtitle count when tracks are preserved.
        MediaTrackMetadata[] preservedSubtitleTracks = selectedSubtitleTracks.FirstOrDefault()?
            .Select(track => track.Metadata).ToArray() ?? [];

        bool hasAudio = joinedAudioTrackCount > 0;
        // HDR is preserved for the whole join only if some item is HDR and the handling resolved
        // for the first HDR item is Preserve. All clips are then brought to 10-bit; otherwise
        // every clip goes to 8-bit.
        bool preserveHdr = videoOutput && items.Any(IsHdr) &&
            ResolveHdrHandling(items.First(IsHdr), settings) == HdrHandling.Preserve;
        ValidateJoinedAuxiliaryStreams(items, selectedSubtitleTracks, settings, videoOutput);
        // -nostdin and -progress pipe:1 with a 0.25 s stats period make ffmpeg report
        // machine-readable progress on stdout without reading from the console.
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin",
            "-loglevel", "warning", "-progress", "pipe:1", "-stats_period", "0.25"
        };

        // Parallel per-item lists hold the clip length (used for fades, silence, chapters and the
        // total), the clip's ffmpeg input number, and its watermark's input number or null.
        // nextInput follows the order of -i arguments. For example, clip A with a watermark and
        // clip B give A=0, watermark=1, B=2.
        var durations = new List<TimeSpan>();
        var baseInputIndices = new List<int>();
        var watermarkInputIndices = new List<int?>();
        int nextInput = 0;
        foreach (MediaItem item in items)
        {
            // Join each clip using its trim range.
            TimeSpan clipStart = item.TrimStart ?? TimeSpan.Zero;
            TimeSpan clipEnd = item.TrimEnd ?? item.Duration;
            // Example: TrimStart 10 s and TrimEnd 25 s give 15 s, and no trims give the full
            // duration. An empty or inverted range also falls back to the full duration.
            TimeSpan clipDuration = clipEnd > clipStart ? clipEnd - clipStart : item.Duration;
            // A single still image has no inherent duration; give it a sensible slide length.
            if (clipDuration <= TimeSpan.Zero && IsStillImage(item.FilePath))
            {
                clipDuration = TimeSpan.FromSeconds(5);
            }
            durations.Add(clipDuration);

            // Placed before -i, -ss (and -t below) apply to this input only, so the clip is cut
            // while it is read and its timestamps begin near zero.
            if (clipStart > TimeSpan.Zero)
            {
                arguments.AddRange(["-ss", FormatTime(clipStart)]);
            }
            if (IsStillImage(item.FilePath) && videoOutput)
            {
                // -loop 1 repeats a still image as a video stream. Every image also gets the -t
                // below, because its clip length is always positive by then, so the loop has an
                // end.
                arguments.AddRange(["-loop", "1"]);
            }
            // An untrimmed video clip gets no -t and simply runs to its own end.
            if (clipDuration > TimeSpan.Zero && (item.TrimEnd.HasValue || IsStillImage(item.FilePath)))
            {
                arguments.AddRange(["-t", FormatTime(clipDuration)]);
            }

            arguments.AddRange(["-i", item.FilePath]);
            baseInputIndices.Add(nextInput++);
            if (videoOutput && item.HasWatermark)
            {
                // The watermark becomes its own input immediately after its clip, so it takes the
                // next input number.
                AddWatermarkInput(arguments, item.WatermarkPath!);
                watermarkInputIndices.Add(nextInput++);
            }
            else
            {
                watermarkInputIndices.Add(null);
            }
        }

        var auxiliaryPaths = new List<string>();
        int? concatenatedInput = null;
        // The filter graph carries only audio and video, so preserved subtitles and attachments
        // need another route. A concat-demuxer view of all clips is opened as one extra input used
        // only for those streams. The list file is recorded as an auxiliary path on the job.
        if (settings.PreserveAllTracks && videoOutput &&
            (selectedSubtitleTracks.Any(tracks => tracks.Count > 0) || items.Any(item => item.AttachmentTrackCount > 0)))
        {
            string auxiliaryConcatList = CreateConcatList(items, settings.OutputDirectory);
            auxiliaryPaths.Add(auxiliaryConcatList);
            arguments.AddRange(["-f", "concat", "-safe", "0", "-i", auxiliaryConcatList]);
            concatenatedInput = nextInput++;
        }

        int? chapterMetadataInput = null;
        // Chapters are written only for video output with metadata preservation and a container
        // that supports them (MKV, MP4, M4V, MOV).
        var chapters = videoOutput && settings.PreserveMetadata && SupportsChapters(settings.Preset.Extension)
            ? BuildJoinedChapters(items, durations)
            : [];
        if (chapters.Count > 0)
        {
            // The chapter file is one more input, read by the ffmetadata demuxer. Its input number
            // is used later by -map_chapters.
            string chapterMetadata = CreateChapterMetadata(chapters, settings.OutputDirectory);
            auxiliaryPaths.Add(chapterMetadata);
            arguments.AddRange(["-f", "ffmetadata", "-i", chapterMetadata]);
            chapterMetadataInput = nextInput++;
        }

        var filters = new List<string>();
        if (videoOutput)
        {
            // Every input is forced onto one canvas first. This makes mixed resolutions
            // and/or frame rates safe for the concat filter while preserving aspect ratio.
            (int canvasWidth, int canvasHeight) = ResolveJoinCanvas(items[0], settings.Resolution);
            double canvasFrameRate = ResolveJoinFrameRate(items[0], settings.FrameRate);
            for (int i = 0; i < items.Count; i++)
            {
                // itemEditsOnly stops BuildVideoFilters from adding its own resolution or
                // frame-rate steps, because the canvas steps that follow take their place.
                List<string> video = BuildVideoFilters(items[i], settings, false, itemEditsOnly: true);
                video.Add($"scale={canvasWidth}:{canvasHeight}:force_original_aspect_ratio=decrease:flags=lanczos");
                video.Add($"pad={canvasWidth}:{canvasHeight}:(ow-iw)/2:(oh-ih)/2:color=black");
                video.Add("setsar=1");
                video.Add("fps=" + canvasFrameRate.ToString("0.###", CultureInfo.InvariantCulture));
                video.Add(preserveHdr ? "format=yuv420p10le" : "format=yuv420p");
                // Resets each clip's timestamps to zero so concat receives segments that start at
                // the beginning, whatever -ss or the edits did.
                video.Add("setpts=PTS-STARTPTS");
                // A watermarked clip goes through an intermediate label vbase{i} and comes out of
                // the overlay as v{i}, so concat sees the same label either way.
                if (watermarkInputIndices[i] is int watermarkIndex)
                {
                    string baseLabel = $"vbase{i}";
                    filters.Add($"[{baseInputIndices[i]}:v:0]{string.Join(',', video)}[{baseLabel}]");
                    AppendWatermarkComplex(filters, baseLabel, watermarkIndex, items[i], $"v{i}", canvasWidth);
                }
                else
                {
                    filters.Add($"[{baseInputIndices[i]}:v:0]{string.Join(',', video)}[v{i}]");
                }

                // For every output audio track, each clip supplies either its own selected track
                // or silence, because each concat needs one segment per clip.
                if (hasAudio)
                {
                    for (int audioTrack = 0; audioTrack < joinedAudioTrackCount; audioTrack++)
                    {
                        if (selectedAudioTracks[i].Count > audioTrack)
                        {
                            // Each real track is resampled to 48 kHz stereo float planar so all
                            // segments share one format. async=1 with first_pts=0 lets aresample
                            // pad or trim so the audio follows timestamps that start at zero.
                            var audio = new List<string>
                            {
                                "aresample=48000:async=1:first_pts=0",
                                "aformat=sample_fmts=fltp:channel_layouts=stereo"
                            };
                            // includeNormalize is false because loudness normalisation, when any
                            // item requests it, is applied once to the whole joined track further
                            // down.
                            audio.AddRange(BuildAudioFilters(items[i], durations[i], false));
                            // Keep video and audio starting at zero after filtering trims.
                            audio.Add("asetpts=PTS-STARTPTS");
                            // SourceIndex is the track's position among the clip's audio streams,
                            // so a:2 means the clip's third audio stream.
                            filters.Add($"[{baseInputIndices[i]}:a:{selectedAudioTracks[i][audioTrack].SourceIndex}]{string.Join(',', audio)}[a{i}_{audioTrack}]");
                        }
                        else
                        {
                            // Clips without this audio track contribute silence so every concat input stays well-formed.
                            double audioDuration = Math.Max(0.1, durations[i].TotalSeconds);
                            filters.Add($"anullsrc=r=48000:cl=stereo:d={audioDuration.ToString("0.###", CultureInfo.InvariantCulture)},asetpts=PTS-STARTPTS[a{i}_{audioTrack}]");
                        }
                    }
                }
            }

            // Video is concatenated on its own with v=1:a=0, and each audio track in its own
            // concat with v=0:a=1. The number of concat inputs equals the item count in every
            // case.
            filters.Add(string.Concat(Enumerable.Range(0, items.Count).Select(i => $"[v{i}]")) +
                        $"concat=n={items.Count}:v=1:a=0[vjoined]");

            var audioLabels = new List<string>();
            for (int track = 0; track < joinedAudioTrackCount; track++)
            {
                string concatenated = $"ajoined{track}";
                filters.Add(string.Concat(Enumerable.Range(0, items.Count).Select(i => $"[a{i}_{track}]")) +
                            $"concat=n={items.Count}:v=0:a=1[{concatenated}]");
                // If any item has NormalizeAudio, loudnorm with targets of -16 LUFS, -1.5 dBTP
                // peak and 11 LU range is applied to every joined track as a whole, not only to
                // that item's part.
                if (items.Any(item => item.NormalizeAudio))
                {
                    string normalized = $"anormalized{track}";
                    filters.Add($"[{concatenated}]loudnorm=I=-16:TP=-1.5:LRA=11[{normalized}]");
                    concatenated = normalized;
                }
                audioLabels.Add(concatenated);
            }

            arguments.AddRange([
                "-filter_complex", string.Join(';', filters),
                "-map", "[vjoined]"
            ]);
            foreach (string audioLabel in audioLabels)
            {
                arguments.AddRange(["-map", $"[{audioLabel}]"]);
            }

            // Subtitles are mapped from the concat input with the first item's track list, which
            // stands for all items because their layouts were checked to match.
            AddJoinedAuxiliaryStreams(arguments, items, settings, concatenatedInput,
                selectedSubtitleTracks.FirstOrDefault() ?? []);

            // The encoder may move to hardware, but when HDR must be preserved the preset's
            // software encoder is used instead. PresetCanPreserveHdr accepts only software
            // encoders.
            string encoder = ResolveVideoEncoder(settings.Preset.VideoEncoder, settings, hardware);
            if (preserveHdr && IsHardwareEncoder(encoder))
            {
                // Use a software HDR-capable encoder when the user asked to preserve HDR.
                encoder = settings.Preset.VideoEncoder;
            }

            // Sum of the clip lengths. It is the expected duration for progress and the basis for
            // target-size bitrates.
            var totalDuration = TimeSpan.FromSeconds(durations.Sum(x => x.TotalSeconds));
            AddVideo(arguments, encoder, settings, totalDuration, preserveHdr);
            AddAudio(arguments, hasAudio ? settings.Preset.AudioEncoder : null, settings.AudioBitrate);
            AddMappedTrackMetadata(arguments, preservedAudioTracks, "a", settings.PreserveMetadata);
            AddMappedTrackMetadata(arguments, preservedSubtitleTracks, "s", settings.PreserveMetadata);
            // Colour tags follow the first HDR item: BT.2020 with its transfer when preserving,
            // BT.709 after tone mapping.
            if (items.Any(IsHdr))
            {
                AddHdrOutputTags(arguments, items.First(IsHdr), preserveHdr ? HdrHandling.Preserve : HdrHandling.ToneMapToSdr);
            }
            // +faststart moves the MP4/MOV index to the front of the file.
            if (settings.Preset.Extension is ".mp4" or ".mov")
            {
                arguments.AddRange(["-movflags", "+faststart"]);
            }
            // Global metadata comes from input 0, the first clip. Chapters come from the
            // ffmetadata input, and -1 disables chapter copying when there is none.
            if (settings.PreserveMetadata)
            {
                arguments.AddRange(["-map_metadata", "0"]);
                arguments.AddRange(["-map_chapters", chapterMetadataInput?.ToString(CultureInfo.InvariantCulture) ?? "-1"]);
            }

            string finalPath = OutputPathService.CreateAvailableNamedPath(
                settings.OutputDirectory,
                "Joined video",
                settings.Preset.Extension);
            string temporaryPath = OutputPathService.CreateTemporaryPath(finalPath);
            // The manifest is built from one video stream, the joined audio count, and the
            // preserved subtitle count (only with PreserveAllTracks). It also takes the first
            // item's attachment count (only for MKV) and the chapter count.
            var manifest = new StreamManifest(
                1, joinedAudioTrackCount,
                settings.PreserveAllTracks ? preservedSubtitleTracks.Length : 0,
                settings.PreserveAllTracks && settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
                    ? items[0].AttachmentTrackCount : 0,
                chapters.Count);
            return CompleteJob(
                $"{items.Count} joined inputs",
                finalPath,
                temporaryPath,
                arguments,
                totalDuration,
                encoder,
                settings,
                auxiliaryPaths,
                manifest,
                encodedFallbackNote);
        }

        // Audio-only branch: each item contributes exactly its first selected audio track, so an
        // item with no selected track cannot take part. The filters list is still empty here
        // because the video branch returned.
        if (selectedAudioTracks.Any(tracks => tracks.Count == 0))
        {
            throw new InvalidOperationException(L("Select at least one audio track in every item before joining to an audio file."));
        }
        for (int i = 0; i < items.Count; i++)
        {
            var audio = new List<string>
            {
                "aresample=48000:async=1:first_pts=0",
                "aformat=sample_fmts=fltp:channel_layouts=stereo"
            };
            audio.AddRange(BuildAudioFilters(items[i], durations[i], false));
            audio.Add("asetpts=PTS-STARTPTS");
            // Each clip's first selected track is conformed like the video branch does it and
            // labelled a{i}_0 for the single concat.
            filters.Add($"[{baseInputIndices[i]}:a:{selectedAudioTracks[i][0].SourceIndex}]{string.Join(',', audio)}[a{i}_0]");
        }
        filters.Add(string.Concat(Enumerable.Range(0, items.Count).Select(i => $"[a{i}_0]")) +
                    $"concat=n={items.Count}:v=0:a=1[ajoined0]");

        string selectedAudioLabel = "ajoined0";
        if (items.Any(item => item.NormalizeAudio))
        {
            filters.Add("[ajoined0]loudnorm=I=-16:TP=-1.5:LRA=11[anormalized0]");
            selectedAudioLabel = "anormalized0";
        }

        arguments.AddRange(["-filter_complex", string.Join(';', filters), "-map", "[" + selectedAudioLabel + "]"]);
        AddAudio(arguments, settings.Preset.AudioEncoder, settings.AudioBitrate);
        // Only the first preserved track's metadata applies because the output holds a single
        // audio stream.
        AddMappedTrackMetadata(arguments, [.. preservedAudioTracks.Take(1)], "a", settings.PreserveMetadata);
        if (settings.PreserveMetadata)
        {
            arguments.AddRange(["-map_metadata", "0"]);
        }

        string audioOnlyPath = OutputPathService.CreateAvailableNamedPath(
            settings.OutputDirectory,
            "Joined audio",
            settings.Preset.Extension);
        string audioOnlyTemporaryPath = OutputPathService.CreateTemporaryPath(audioOnlyPath);
        // "none" as effective encoder means no video encoder. If two-pass is requested in a
        // bitrate mode, CompleteJob therefore throws because SupportsTwoPass rejects it.
        return CompleteJob(
            $"{items.Count} joined inputs",
            audioOnlyPath,
            audioOnlyTemporaryPath,
            arguments,
            TimeSpan.FromSeconds(durations.Sum(x => x.TotalSeconds)),
            "none",
            settings,
            null,
            new StreamManifest(0, 1, 0, 0, 0),
            encodedFallbackNote);
    }

    /// <summary>Determines whether an independent edited file can be joined without recompression.</summary>
    public static LosslessJoinDecision EvaluateLosslessJoin(
        IReadOnlyList<MediaItem> items,
        ConversionSettings settings)
    {
        // Checks run in a fixed order and return the first failure's reason, which BuildJoined
        // shows in its error or fallback note. A pass requires two inputs, an MKV, MP4 or MOV
        // video preset, no resolution, frame-rate or bitrate change, and no edits on any item.
        // Each item also needs exactly one video track and no chapters, identical video
        // properties, and matching audio and subtitle layouts and codecs.
        if (items.Count < 2)
            return new LosslessJoinDecision(false, L("at least two inputs are required"));
        if (!settings.Preset.SupportsVideo || settings.Preset.Id == "gif")
            return new LosslessJoinDecision(false, L("the selected output is not a video container"));
        if (settings.Preset.Extension is not ".mkv" and not ".mp4" and not ".mov")
        {
            return new LosslessJoinDecision(false,
                L("the selected container does not support this lossless join workflow"));
        }
        if (settings.Resolution != "Same as source" || settings.FrameRate != "Same as source")
            return new LosslessJoinDecision(false, L("resolution or frame-rate conversion was requested"));
        if (settings.RateMode != EncodingRateMode.Quality)
            return new LosslessJoinDecision(false, L("a video bitrate or target size was requested"));
        // The same edit fields as HasFilters, plus trims and segments. Each of them changes the
        // picture, the sound or the timeline, so copying the streams would ignore it.
        if (items.Any(item => item.TrimStart is not null || item.TrimEnd is not null ||
                              item.Segments.Count > 0 || item.Rotation != Rotation.None ||
                              item.CropLeft + item.CropTop + item.CropRight + item.CropBottom > 0 ||
                              item.BurnSubtitles || item.HasWatermark || item.NormalizeAudio ||
                              item.AudioNoiseReduction || item.AudioCompressor ||
                              Math.Abs(item.AudioGainDb) > 0.01 || item.Deinterlace || item.Detelecine ||
                              item.DenoiseStrength > 0 || item.DebandStrength > 0 || item.SharpenStrength > 0 ||
                              item.Grayscale || item.FadeInSeconds > .001 || item.FadeOutSeconds > .001 ||
                              Math.Abs(item.Gamma - 1) > 0.001 ||
                              Math.Abs(item.HueDegrees) > 0.001 || Math.Abs(item.Brightness) > 0.001 ||
                              Math.Abs(item.Contrast - 1) > 0.001 || Math.Abs(item.Saturation - 1) > 0.001))
        {
            return new LosslessJoinDecision(false, L("one or more edits or filters require encoding"));
        }
        if (items.Any(item => !item.HasVideo || item.VideoTrackCount != 1))
            return new LosslessJoinDecision(false, L("every input must contain exactly one video track"));
        if (items.Any(item => item.ChapterCount > 0))
            return new LosslessJoinDecision(false, L("chapter timelines require encoded joining"));

        // Every item is compared against the first. Frame rates may differ by up to 0.01 fps, so
        // 29.97 and 29.975 still pass.
        MediaItem first = items[0];
        if (items.Any(item =>
                !string.Equals(item.VideoCodec, first.VideoCodec, StringComparison.OrdinalIgnoreCase) ||
                item.Width != first.Width || item.Height != first.Height ||
                Math.Abs(item.FrameRate - first.FrameRate) > 0.01 ||
                !string.Equals(item.PixelFormat, first.PixelFormat, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(item.HdrTransfer, first.HdrTransfer, StringComparison.OrdinalIgnoreCase)))
        {
            return new LosslessJoinDecision(false,
                L("video codec, dimensions, frame rate or color format differs between inputs"));
        }
        // The copied stream must already be what the preset would produce; a libx265 preset only
        // accepts HEVC sources, for example. A null expectation, returned for copy, accepts any
        // codec.
        string? expectedVideoCodec = ExpectedCodec(settings.Preset.VideoEncoder);
        if (expectedVideoCodec is not null &&
            !string.Equals(first.VideoCodec, expectedVideoCodec, StringComparison.OrdinalIgnoreCase))
        {
            return new LosslessJoinDecision(false,
                L("the source video codec does not match the selected output preset"));
        }

        // Track selection is resolved the same way BuildLosslessJoined maps the tracks.
        List<MappedTrack>[] audio = items.Select(item =>
            ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks)).ToArray();
        List<MappedTrack>[] subtitles = items.Select(item => settings.PreserveAllTracks
            ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true) : []).ToArray();
        // Each of the three counts must take a single value across all items. One clip with two
        // selected audio tracks and another with one fails here.
        if (audio.Select(tracks => tracks.Count).Distinct().Count() != 1 ||
            subtitles.Select(tracks => tracks.Count).Distinct().Count() != 1 ||
            items.Select(item => item.AttachmentTrackCount).Distinct().Count() != 1)
        {
            return new LosslessJoinDecision(false,
                L("the selected audio, subtitle or attachment layout differs between inputs"));
        }
        // At each track position every item's codec must equal the first item's and match the
        // preset's audio codec. A blank codec name counts as unknown and fails.
        for (int trackIndex = 0; trackIndex < audio[0].Count; trackIndex++)
        {
            string codec = audio[0][trackIndex].Metadata.Codec;
            if (string.IsNullOrWhiteSpace(codec) || audio.Any(tracks =>
                    !string.Equals(tracks[trackIndex].Metadata.Codec, codec, StringComparison.OrdinalIgnoreCase)))
            {
                return new LosslessJoinDecision(false, L("audio codecs differ between inputs"));
            }
            string? expectedAudioCodec = ExpectedCodec(settings.Preset.AudioEncoder);
            if (expectedAudioCodec is not null &&
                !string.Equals(codec, expectedAudioCodec, StringComparison.OrdinalIgnoreCase))
            {
                return new LosslessJoinDecision(false,
                    L("the source audio codec does not match the selected output preset"));
            }
        }
        // With PreserveAllTracks off the subtitle lists are all empty, so this loop does nothing.
        for (int trackIndex = 0; trackIndex < subtitles[0].Count; trackIndex++)
        {
            string codec = subtitles[0][trackIndex].Metadata.Codec;
            if (string.IsNullOrWhiteSpace(codec) || subtitles.Any(tracks =>
                    !string.Equals(tracks[trackIndex].Metadata.Codec, codec, StringComparison.OrdinalIgnoreCase)))
            {
                return new LosslessJoinDecision(false,
                    L("subtitle codecs differ between inputs"));
            }
            // Into MP4 and MOV only mov_text or tx3g subtitles are copied, so any other subtitle
            // codec blocks the lossless path.
            if ((settings.Preset.Extension is ".mp4" or ".mov") &&
                codec is not ("mov_text" or "tx3g"))
            {
                return new LosslessJoinDecision(false,
                    L("the subtitle codec cannot be copied into the selected container"));
            }
        }
        // The lossless job's expected duration is the sum of item durations, so an unknown (zero)
        // duration fails.
        if (items.Any(item => item.Duration <= TimeSpan.Zero))
            return new LosslessJoinDecision(false, L("one or more input durations are unknown"));

        return new LosslessJoinDecision(true, L("all selected streams are compatible with lossless copy"));
    }

    /// <summary>
    /// Builds a stream-copy join over a concat-demuxer list. The demuxer presents all clips as a
    /// single input 0 laid out like the first clip, whose layout EvaluateLosslessJoin already
    /// matched across items.
    /// </summary>
    private static FfmpegJob BuildLosslessJoined(
        IReadOnlyList<MediaItem> items,
        ConversionSettings settings,
        LosslessJoinDecision decision)
    {
        // The list file is written before the arguments and is passed to CompleteJob as an
        // auxiliary path.
        string concatList = CreateConcatList(items, settings.OutputDirectory);
        List<MappedTrack> audioTracks = ResolveSelectedTracks(
            items[0].AudioTracks, items[0].AudioTrackCount, settings.PreserveAllTracks);
        List<MappedTrack> subtitleTracks = settings.PreserveAllTracks
            ? ResolveSelectedTracks(items[0].SubtitleTracks, items[0].SubtitleTrackCount, true)
            : [];

        // +genpts generates missing timestamps, and -safe 0 allows the absolute paths the list
        // contains.
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin",
            "-loglevel", "warning", "-progress", "pipe:1", "-stats_period", "0.25",
            "-fflags", "+genpts",
            "-f", "concat", "-safe", "0", "-i", concatList,
            "-map", "0:v:0"
        };
        // Audio and subtitle maps use the first item's source indices, selected with the same
        // rules as in the decision.
        AddTrackMaps(arguments, 0, "a", audioTracks);
        AddTrackMaps(arguments, 0, "s", subtitleTracks);
        // 0:t? maps attachments if there are any; the question mark makes the map optional.
        if (settings.PreserveAllTracks && items[0].AttachmentTrackCount > 0 && settings.Preset.Extension == ".mkv")
            arguments.AddRange(["-map", "0:t?"]);
        if (settings.PreserveMetadata) arguments.AddRange(["-map_metadata", "0"]);
        // -map_chapters -1 drops chapters; inputs with chapters were already rejected. -c copy
        // copies every mapped stream, and make_zero shifts timestamps so the output starts at
        // zero.
        arguments.AddRange(["-map_chapters", "-1", "-c", "copy", "-avoid_negative_ts", "make_zero"]);
        AddMappedTrackMetadata(arguments, audioTracks.Select(track => track.Metadata).ToArray(), "a",
            settings.PreserveMetadata);
        AddMappedTrackMetadata(arguments, subtitleTracks.Select(track => track.Metadata).ToArray(), "s",
            settings.PreserveMetadata);
        if (settings.Preset.Extension is ".mp4" or ".mov")
            arguments.AddRange(["-movflags", "+faststart"]);

        string finalPath = OutputPathService.CreateAvailableNamedPath(
            settings.OutputDirectory, "Joined video lossless", settings.Preset.Extension);
        string temporaryPath = OutputPathService.CreateTemporaryPath(finalPath);
        TimeSpan total = TimeSpan.FromSeconds(items.Sum(item => item.Duration.TotalSeconds));
        var manifest = new StreamManifest(
            1, audioTracks.Count, subtitleTracks.Count,
            settings.PreserveAllTracks && settings.Preset.Extension == ".mkv"
                ? items[0].AttachmentTrackCount : 0, 0);
        // copy is the effective encoder. No passes are added because the decision already required
        // Quality rate mode, which skips CompleteJob's two-pass branch.
        return CompleteJob($"{items.Count} lossless joined inputs", finalPath, temporaryPath, arguments, total,
            "copy", settings, [concatList], manifest,
            L("Lossless stream-copy join was used: {0}", decision.Reason));
    }

    /// <summary>
    /// Maps an encoder name to the codec name compared with MediaItem.VideoCodec and the track
    /// codecs; for example, h264_nvenc gives h264. copy gives null, meaning any codec is accepted,
    /// and an unlisted encoder returns its own name unchanged.
    /// </summary>
    private static string? ExpectedCodec(string encoder) => encoder switch
    {
        "libx264" or "h264_nvenc" or "h264_qsv" or "h264_amf" => "h264",
        "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => "hevc",
        "libaom-av1" or "av1_nvenc" or "av1_qsv" or "av1_amf" => "av1",
        "libvpx-vp9" => "vp9",
        "aac" => "aac",
        "libopus" => "opus",
        "libmp3lame" => "mp3",
        "libvorbis" => "vorbis",
        "flac" => "flac",
        "pcm_s16le" => "pcm_s16le",
        "copy" => null,
        _ => encoder
    };

    /// <summary>
    /// Throws on the first rule the item and settings break and otherwise returns with nothing
    /// changed. The order only decides which message is shown when several rules fail.
    /// </summary>
    private static void Validate(MediaItem item, ConversionSettings settings)
    {
        if (!File.Exists(item.FilePath))
        {
            throw new FileNotFoundException(L("The input file no longer exists."), item.FilePath);
        }
        if (string.IsNullOrWhiteSpace(settings.OutputDirectory))
        {
            throw new InvalidOperationException(L("Choose an output folder."));
        }
        // A trim start of exactly zero is allowed, but a trim end of zero is not.
        if (item.TrimStart is { } trimStartValue && trimStartValue < TimeSpan.Zero)
        {
            throw new InvalidOperationException(L("Trim start cannot be negative."));
        }
        if (item.TrimEnd is { } trimEnd && trimEnd <= TimeSpan.Zero)
        {
            throw new InvalidOperationException(L("Trim end must be after zero."));
        }
        if (item.TrimStart is { } trimStart && item.TrimEnd is { } trimEndValue &&
            trimEndValue <= trimStart)
        {
            throw new InvalidOperationException(L("Trim end must be later than trim start."));
        }
        // The trim end may exceed a known duration by up to 250 ms: 60.2 s on a 60 s file passes,
        // 60.3 s fails. With an unknown (zero) duration the check is skipped.
        if (item.TrimEnd is { } trimEndForDuration &&
            item.Duration > TimeSpan.Zero &&
            trimEndForDuration > item.Duration + TimeSpan.FromMilliseconds(250))
        {
            throw new InvalidOperationException(L("Trim end is beyond the media duration."));
        }
        // Crop limits apply only when the size is known. For example, width 1920 with left 1000
        // and right 920 removes all 1920 columns and fails.
        if (item.CropLeft + item.CropRight >= item.Width && item.Width > 0)
        {
            throw new InvalidOperationException(L("Horizontal crop removes the complete image."));
        }
        if (item.CropTop + item.CropBottom >= item.Height && item.Height > 0)
        {
            throw new InvalidOperationException(L("Vertical crop removes the complete image."));
        }
        // Burning needs a path, and any given path must exist whether it is burned or embedded.
        if (item.BurnSubtitles &&
            string.IsNullOrWhiteSpace(item.SubtitlePath))
        {
            throw new FileNotFoundException(L("The selected subtitle file was not found."), item.SubtitlePath);
        }
        if (!string.IsNullOrWhiteSpace(item.SubtitlePath) && !File.Exists(item.SubtitlePath))
        {
            throw new FileNotFoundException(L("The selected subtitle file was not found."), item.SubtitlePath);
        }
        // An embedded subtitle track must be SRT, ASS, SSA or VTT on a video input with a suitable
        // container. The language may be at most 32 characters and the title at most 256, neither
        // with control characters, because both become ffmpeg metadata arguments.
        if (HasEmbeddedSubtitleTrack(item))
        {
            if (!item.HasVideo)
            {
                throw new InvalidOperationException(L("An editable subtitle track requires a video input."));
            }
            if (!SupportsEmbeddedSubtitleTrack(settings.Preset))
            {
                throw new InvalidOperationException(
                    L("The {0} output cannot contain an editable subtitle track. Choose MKV, MP4, M4V or MOV, or burn the subtitles into the picture.", settings.Preset.Name));
            }
            if (!IsTextSubtitleExtension(item.SubtitlePath!))
            {
                throw new InvalidDataException(L("Editable subtitle tracks support SRT, ASS, SSA and VTT files."));
            }
            if (item.SubtitleLanguage.Length > 32 || item.SubtitleLanguage.Any(char.IsControl))
            {
                throw new InvalidDataException(L("The subtitle language is too long or contains unsupported characters."));
            }
            if (item.SubtitleTitle.Length > 256 || item.SubtitleTitle.Any(char.IsControl))
            {
                throw new InvalidDataException(L("The subtitle title is too long or contains unsupported characters."));
            }
        }
        if (item.HasWatermark)
        {
            if (string.IsNullOrWhiteSpace(item.WatermarkPath) || !File.Exists(item.WatermarkPath))
            {
                throw new FileNotFoundException(
                    LocalizationService.Current.Text("The selected watermark file was not found."),
                    item.WatermarkPath);
            }
        }
        // Only a .png extension is accepted, compared without regard to case.
        if (item.HasWatermark && !string.Equals(Path.GetExtension(item.WatermarkPath), ".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                LocalizationService.Current.Text("The watermark must be a PNG image."));
        }
        // Only an explicit Preserve is checked here; Auto is resolved later by ResolveHdrHandling,
        // which falls back to tone mapping.
        if (IsHdr(item) && settings.HdrHandling == HdrHandling.Preserve && !PresetCanPreserveHdr(settings.Preset))
        {
            throw new InvalidOperationException(
                L("Preserving HDR requires a 10-bit HEVC, AV1 or VP9 output preset. Choose one of those presets or convert HDR to SDR."));
        }
        if (settings.RateMode == EncodingRateMode.TargetSize &&
            (!settings.Preset.SupportsVideo || settings.Preset.IsRemux))
        {
            throw new InvalidOperationException(L("Target file size requires an encoded video preset."));
        }
        // The tolerance and attempt ranges are enforced in every rate mode, not only when a target
        // size is used.
        if (settings.TargetSizeTolerancePercent is < 1 or > 20)
        {
            throw new InvalidOperationException(L("Target-size tolerance must be between 1 and 20 percent."));
        }
        if (settings.TargetSizeMaximumAttempts is < 1 or > 5)
        {
            throw new InvalidOperationException(L("Target-size attempts must be between 1 and 5."));
        }
        // A remux also refuses a resolution or frame-rate change, because HasFilters counts those
        // as edits.
        if (settings.Preset.IsRemux && HasFilters(item, settings))
        {
            throw new InvalidOperationException(
                L("Remux copies streams without re-encoding, so edits are not available. Choose an encoded preset to apply edits."));
        }
    }

    /// <summary>
    /// True for video presets with MKV, MP4, M4V or MOV. The or-list belongs to the extension
    /// pattern, so SupportsVideo is required in every case.
    /// </summary>
    public static bool SupportsEmbeddedSubtitleTrack(ConversionPreset preset) =>
        preset.SupportsVideo && preset.Extension is ".mkv" or ".mp4" or ".m4v" or ".mov";

    /// <summary>
    /// An external subtitle file that is not burned in becomes its own subtitle track.
    /// </summary>
    private static bool HasEmbeddedSubtitleTrack(MediaItem item) =>
        !item.BurnSubtitles && !string.IsNullOrWhiteSpace(item.SubtitlePath);

    private static bool IsTextSubtitleExtension(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".srt" or ".ass" or ".ssa" or ".vtt";
    }

    /// <summary>
    /// Any item edit, or a resolution or frame-rate change, counts. Thresholds such as 0.001 treat
    /// values within rounding of neutral (gain 0, gamma 1, contrast 1) as unchanged. Unlike the
    /// lossless check, trims are not counted.
    /// </summary>
    private static bool HasFilters(MediaItem item, ConversionSettings settings) =>
        item.Rotation != Rotation.None ||
        item.CropLeft + item.CropTop + item.CropRight + item.CropBottom > 0 ||
        item.BurnSubtitles ||
        item.HasWatermark ||
        item.NormalizeAudio || item.AudioNoiseReduction || item.AudioCompressor ||
        Math.Abs(item.AudioGainDb) > 0.01 || item.Deinterlace || item.Detelecine ||
        item.DenoiseStrength > 0 || item.DebandStrength > 0 || item.SharpenStrength > 0 ||
        item.Grayscale || item.FadeInSeconds > 0.001 || item.FadeOutSeconds > 0.001 ||
        Math.Abs(item.Gamma - 1) > 0.001 ||
        Math.Abs(item.HueDegrees) > 0.001 || Math.Abs(item.Brightness) > 0.001 ||
        Math.Abs(item.Contrast - 1) > 0.001 || Math.Abs(item.Saturation - 1) > 0.001 ||
        settings.Resolution != "Same as source" || settings.FrameRate != "Same as source";

    /// <summary>
    /// Returns filters in a fixed order: tone mapping, crop, field handling, clean-up, colour,
    /// sharpen, rotation, optional resize and frame rate, burned subtitles, fades, then GIF
    /// defaults. Crop comes before rotation, so crop amounts are in the source's orientation.
    /// itemEditsOnly leaves out the resize and frame-rate steps.
    /// </summary>
    private static List<string> BuildVideoFilters(
        MediaItem item,
        ConversionSettings settings,
        bool forceGifDefaults,
        bool itemEditsOnly = false)
    {
        var filters = new List<string>();

        // Tone-map before the other edits.
        if (IsHdr(item) && ResolveHdrHandling(item, settings) == HdrHandling.ToneMapToSdr)
        {
            filters.Add(
                "zscale=t=linear:npl=100,format=gbrpf32le,tonemap=tonemap=hable:desat=0,zscale=p=bt709:t=bt709:m=bt709:r=tv,format=yuv420p");
        }

        if (item.CropLeft + item.CropTop + item.CropRight + item.CropBottom > 0)
        {
            // Example: left 10, right 20, top 0, bottom 40 gives crop=iw-30:ih-40:10:0.
            filters.Add($"crop=iw-{item.CropLeft + item.CropRight}:ih-{item.CropTop + item.CropBottom}:{item.CropLeft}:{item.CropTop}");
        }

        // Detelecine (field matching, then dropping duplicate frames) takes precedence, and bwdif
        // deinterlacing is used only without it. send_frame keeps one output frame per input
        // frame.
        if (item.Detelecine)
        {
            filters.Add("fieldmatch,decimate");
        }
        else if (item.Deinterlace)
        {
            filters.Add("bwdif=mode=send_frame:parity=auto:deint=all");
        }

        if (item.DenoiseStrength > 0)
        {
            // Strength is clamped to 1–3, and each level sets hqdn3d's spatial and temporal
            // strengths; level 2 gives 3:3:6:6.
            int level = Math.Clamp(item.DenoiseStrength, 1, 3);
            filters.Add(level switch
            {
                1 => "hqdn3d=1.5:1.5:3:3",
                2 => "hqdn3d=3:3:6:6",
                _ => "hqdn3d=5:5:9:9"
            });
        }

        if (item.DebandStrength > 0)
        {
            // Strengths 1 and 2 select thresholds 0.015 and 0.03; any other positive value selects
            // 0.05 for all four planes.
            string threshold = item.DebandStrength switch { 1 => "0.015", 2 => "0.03", _ => "0.05" };
            filters.Add(
                $"deband=1thr={threshold}:2thr={threshold}:3thr={threshold}:4thr={threshold}:range=16:blur=1:coupling=1");
        }

        // A single eq filter covers all four adjustments and is added if any of them differs from
        // neutral. Each value is clamped, so contrast 5 becomes 3 and brightness -2 becomes -1.
        if (Math.Abs(item.Brightness) > 0.001 || Math.Abs(item.Contrast - 1) > 0.001 ||
            Math.Abs(item.Saturation - 1) > 0.001 || Math.Abs(item.Gamma - 1) > 0.001)
        {
            filters.Add(
                $"eq=brightness={Math.Clamp(item.Brightness, -1, 1).ToString("0.###", CultureInfo.InvariantCulture)}:" +
                $"contrast={Math.Clamp(item.Contrast, 0.1, 3).ToString("0.###", CultureInfo.InvariantCulture)}:" +
                $"saturation={Math.Clamp(item.Saturation, 0, 3).ToString("0.###", CultureInfo.InvariantCulture)}:" +
                $"gamma={Math.Clamp(item.Gamma, 0.1, 3).ToString("0.###", CultureInfo.InvariantCulture)}");
        }

        if (Math.Abs(item.HueDegrees) > 0.001)
        {
            filters.Add("hue=h=" + Math.Clamp(item.HueDegrees, -180, 180)
                .ToString("0.###", CultureInfo.InvariantCulture));
        }

        if (item.Grayscale)
        {
            // Grayscale sets saturation to zero with hue, after any hue shift.
            filters.Add("hue=s=0");
        }

        if (item.SharpenStrength > 0)
        {
            // Example: strength 2 gives a luma amount of 0.7 on a 5×5 matrix, with the chroma
            // amount 0.
            double amount = Math.Clamp(item.SharpenStrength, 1, 3) * 0.35;
            string value = amount.ToString("0.##", CultureInfo.InvariantCulture);
            filters.Add($"unsharp=5:5:{value}:5:5:0");
        }

        // A 180-degree turn uses both flips. Rotation.None and any other value add nothing.
        switch (item.Rotation)
        {
            case Rotation.Clockwise90:
                filters.Add("transpose=clock");
                break;
            case Rotation.Clockwise180:
                filters.Add("hflip,vflip");
                break;
            case Rotation.Clockwise270:
                filters.Add("transpose=cclock");
                break;
            case Rotation.FlipHorizontal:
                filters.Add("hflip");
                break;
            case Rotation.FlipVertical:
                filters.Add("vflip");
                break;
        }

        // The width is capped at the preset maximum but never raised, because min() keeps a
        // smaller width; -2 keeps the aspect with an even height. HD turns a 1920×1080 source into
        // 1280×720, while a 640-wide source stays 640. An unknown label maps to 0 and adds no
        // scale.
        if (!itemEditsOnly && settings.Resolution != "Same as source")
        {
            int maxWidth = settings.Resolution switch
            {
                "4K (2160p)" => 3840,
                "Full HD (1080p)" => 1920,
                "HD (720p)" => 1280,
                "SD (480p)" => 854,
                "Mobile (360p)" => 640,
                _ => 0
            };
            if (maxWidth > 0)
            {
                filters.Add($"scale='min({maxWidth},iw)':-2:flags=lanczos");
            }
        }

        // " fps" is removed before parsing, so "29.97 fps" becomes fps=29.97. A label that does
        // not parse adds nothing.
        if (!itemEditsOnly && settings.FrameRate != "Same as source" &&
            double.TryParse(settings.FrameRate.Replace(" fps", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double fps))
        {
            filters.Add("fps=" + fps.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // Example with TrimStart 30 s: the first frame arrives at time 0 and is shifted to 30 s,
        // so cues timed at 30 s are drawn on it. The frames are then shifted back to 0.
        if (item.BurnSubtitles && !string.IsNullOrWhiteSpace(item.SubtitlePath))
        {
            // The input is opened at the trim start, so frame times restart at 0: draw the cues at the source's times.
            string subtitleStart = FormatTime(item.TrimStart ?? TimeSpan.Zero);
            filters.Add($"setpts=PTS+{subtitleStart}/TB");
            filters.Add("subtitles=filename='" + EscapeSubtitlePath(item.SubtitlePath) + "'");
            filters.Add($"setpts=PTS-{subtitleStart}/TB");
        }

        // The fades use the trimmed length, which without TrimEnd is the full duration minus
        // TrimStart. Fade in is capped at that length. Fade out starts at length minus fade: 60 s
        // with a 3 s fade gives st=57:d=3.
        TimeSpan trimmedDuration = (item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero);
        if (item.FadeInSeconds > 0.001)
        {
            filters.Add("fade=t=in:st=0:d=" +
                        Math.Min(item.FadeInSeconds, Math.Max(0, trimmedDuration.TotalSeconds))
                            .ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (item.FadeOutSeconds > 0.001 && trimmedDuration > TimeSpan.Zero)
        {
            double effectiveFade = Math.Min(item.FadeOutSeconds, trimmedDuration.TotalSeconds);
            filters.Add("fade=t=out:st=" +
                        Math.Max(0, trimmedDuration.TotalSeconds - effectiveFade)
                            .ToString("0.###", CultureInfo.InvariantCulture) +
                        ":d=" + effectiveFade.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // GIF defaults only fill gaps: 15 fps and a 960-pixel width cap are added unless an fps=
        // or scale= filter is already in the list.
        if (forceGifDefaults)
        {
            if (!filters.Any(x => x.StartsWith("fps=", StringComparison.Ordinal)))
            {
                filters.Add("fps=15");
            }
            if (!filters.Any(x => x.StartsWith("scale=", StringComparison.Ordinal)))
            {
                filters.Add("scale='min(960,iw)':-2:flags=lanczos");
            }
        }

        return filters;
    }

    /// <summary>
    /// Audio counterpart of the item edits, applied in the order gain, noise reduction, compressor,
    /// optional loudnorm, fades. duration is the length the fades are measured against, so callers
    /// pass the trimmed clip length.
    /// </summary>
    private static List<string> BuildAudioFilters(MediaItem item, TimeSpan duration, bool includeNormalize = true)
    {
        var filters = new List<string>();
        if (Math.Abs(item.AudioGainDb) > 0.01)
        {
            // Gain is clamped to -30…+20 dB, so a request of 25 becomes volume=20dB.
            filters.Add("volume=" + Math.Clamp(item.AudioGainDb, -30, 20)
                .ToString("0.###", CultureInfo.InvariantCulture) + "dB");
        }
        if (item.AudioNoiseReduction)
        {
            filters.Add("afftdn=nf=-25:tn=1");
        }
        if (item.AudioCompressor)
        {
            filters.Add("acompressor=threshold=0.125:ratio=3:attack=20:release=250:makeup=2");
        }
        if (includeNormalize && item.NormalizeAudio)
        {
            filters.Add("loudnorm=I=-16:TP=-1.5:LRA=11");
        }
        // Fade in is capped at the clip length; a fade longer than the clip covers the whole clip.
        if (item.FadeInSeconds > 0.001)
        {
            filters.Add("afade=t=in:st=0:d=" +
                        Math.Min(item.FadeInSeconds, Math.Max(0, duration.TotalSeconds))
                            .ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (item.FadeOutSeconds > 0.001 && duration > TimeSpan.Zero)
        {
            double effectiveFade = Math.Min(item.FadeOutSeconds, duration.TotalSeconds);
            filters.Add("afade=t=out:st=" +
                        Math.Max(0, duration.TotalSeconds - effectiveFade)
                            .ToString("0.###", CultureInfo.InvariantCulture) +
                        ":d=" + effectiveFade.ToString("0.###", CultureInfo.InvariantCulture));
        }
        return filters;
    }

    private static void AddWatermarkInput(List<string> arguments, string path) =>
        arguments.AddRange(["-i", path]);

    /// <summary>
    /// Builds a two-input graph for one item. Input 0's first video stream runs through the base
    /// filters, or through the null pass-through filter when there are none, because a chain needs
    /// at least one filter. The watermark from input 1 is overlaid on the result, which is labelled
    /// [vout], the label the disc builders look for.
    /// </summary>
    private static string BuildSingleWatermarkComplex(
        IReadOnlyList<string> baseFilters,
        MediaItem item,
        int canvasWidth)
    {
        var filters = new List<string>();
        string baseGraph = baseFilters.Count > 0 ? string.Join(',', baseFilters) : "null";
        filters.Add("[0:v:0]" + baseGraph + "[vbase]");
        AppendWatermarkComplex(filters, "vbase", 1, item, "vout", canvasWidth);
        return string.Join(';', filters);
    }

    private static void AppendWatermarkComplex(
        List<string> complex,
        string baseLabel,
        int watermarkInputIndex,
        MediaItem item,
        string outputLabel,
        int canvasWidth)
    {
        // Watermark width is the clamped percentage (5–50) of the canvas width, at least 2 and
        // made even. A 1300-wide canvas at 7% gives 91, reduced to 90. The height follows the
        // PNG's own aspect through -1.
        int watermarkWidth = Math.Max(2, (int)Math.Round(canvasWidth * Math.Clamp(item.WatermarkScalePercent, 5, 50) / 100d));
        watermarkWidth -= watermarkWidth % 2;
        // Opacity of 10–100% becomes an alpha multiplier; 40 gives 0.4, which colorchannelmixer
        // applies to the alpha channel after conversion to RGBA.
        string opacity = (Math.Clamp(item.WatermarkOpacityPercent, 10, 100) / 100d)
            .ToString("0.####", CultureInfo.InvariantCulture);
        // X and Y are fractions of the free space: 0 is the left or top edge, 1 the right or
        // bottom, 0.5 centred.
        string x = Math.Clamp(item.WatermarkX, 0, 1).ToString("0.####", CultureInfo.InvariantCulture);
        string y = Math.Clamp(item.WatermarkY, 0, 1).ToString("0.####", CultureInfo.InvariantCulture);
        // The label is derived from the output label, so several watermarked clips in one join get
        // distinct intermediate labels.
        string watermarkLabel = outputLabel + "wmopacity";
        complex.Add($"[{watermarkInputIndex}:v:0]scale={watermarkWidth}:-1:flags=lanczos,format=rgba,colorchannelmixer=aa={opacity}[{watermarkLabel}]");
        // eof_action=repeat with repeatlast keeps the single PNG frame on screen for the whole
        // clip rather than ending the overlay after that frame.
        complex.Add($"[{baseLabel}][{watermarkLabel}]overlay=x='(main_w-overlay_w)*{x}':y='(main_h-overlay_h)*{y}':eof_action=repeat:repeatlast=1[{outputLabel}]");
    }

    /// <summary>
    /// Predicts the delivered width. It takes the cropped width, swaps in the height for 90/270
    /// rotations, caps the result by the resolution preset and the 960 GIF limit, and rounds down
    /// to even. Example: 1920×1080 rotated 90° gives 1080, which HD (1280) leaves at 1080.
    /// </summary>
    private static int ResolveOutputWidth(MediaItem item, ConversionSettings settings, bool forceGifDefaults)
    {
        int width = Math.Max(2, item.Width - item.CropLeft - item.CropRight);
        int height = Math.Max(2, item.Height - item.CropTop - item.CropBottom);
        if (item.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270)
        {
            (width, height) = (height, width);
        }

        // An unknown source width replaces whatever the crop and rotation gave.
        if (item.Width <= 0)
        {
            // The source width is unknown; use a conservative delivery canvas.
            width = 1280;
        }
        int explicitWidth = settings.Resolution switch
        {
            "4K (2160p)" => 3840,
            "Full HD (1080p)" => 1920,
            "HD (720p)" => 1280,
            "SD (480p)" => 854,
            "Mobile (360p)" => 640,
            _ => width
        };
        width = Math.Min(width, explicitWidth);
        if (forceGifDefaults)
        {
            width = Math.Min(width, 960);
        }

        // Rounded down to an even number with a minimum of 2, since 4:2:0 encoding needs even
        // dimensions; 1281 becomes 1280.
        return Math.Max(2, (width / 2) * 2);
    }

    /// <summary>
    /// Returns a hardware encoder only for libx264, libx265 and libaom-av1 presets with
    /// acceleration on and no two-pass bitrate encoding. With Auto it tries NVENC, then Quick Sync,
    /// then AMF, while a named preference tries only that vendor; anything unsupported falls back
    /// to software. For example, libx265 on Auto with only hevc_qsv available gives hevc_qsv.
    /// </summary>
    private static string ResolveVideoEncoder(
        string softwareEncoder,
        ConversionSettings settings,
        HardwareCapabilities hardware)
    {
        // Two-pass stays in software because SupportsTwoPass accepts only software encoders and
        // CompleteJob would otherwise throw.
        if (settings.RateMode != EncodingRateMode.Quality && settings.TwoPass)
        {
            return softwareEncoder;
        }
        if (!settings.UseHardwareAcceleration)
        {
            return softwareEncoder;
        }

        string? family = softwareEncoder switch
        {
            "libx264" => "h264",
            "libx265" => "hevc",
            "libaom-av1" => "av1",
            _ => null
        };
        if (family is null)
        {
            return softwareEncoder;
        }

        string preferred = settings.PreferredHardwareEncoder;
        if (preferred is "Auto" or "NVIDIA NVENC" && hardware.Supports(family + "_nvenc"))
        {
            return family + "_nvenc";
        }
        if (preferred is "Auto" or "Intel Quick Sync" && hardware.Supports(family + "_qsv"))
        {
            return family + "_qsv";
        }
        if (preferred is "Auto" or "AMD AMF" && hardware.Supports(family + "_amf"))
        {
            return family + "_amf";
        }

        return softwareEncoder;
    }

    /// <summary>
    /// Adds -c:v and rate control. Bitrate and target-size modes set per-encoder speed and pixel
    /// format, then -b:v; single pass also adds a peak of 1.5× (at least 1 kbit/s above) and a 2×
    /// buffer, so 4000k gives -maxrate 6000k -bufsize 8000k. Quality mode maps Quality to each
    /// encoder's constant-quality option.
    /// </summary>
    private static void AddVideo(
        List<string> arguments,
        string encoder,
        ConversionSettings settings,
        TimeSpan duration,
        bool preserveHdr = false)
    {
        arguments.AddRange(["-c:v", encoder]);
        if (settings.RateMode != EncodingRateMode.Quality)
        {
            int bitrate = ResolveVideoBitrateKbps(settings, duration);
            switch (encoder)
            {
                case "libx264":
                    arguments.AddRange(["-preset", "medium", "-pix_fmt", "yuv420p"]);
                    break;
                case "libx265":
                    arguments.AddRange(["-preset", "medium",
                        "-pix_fmt", preserveHdr ? "yuv420p10le" : "yuv420p"]);
                    if (preserveHdr)
                    {
                        arguments.AddRange(["-x265-params",
                            "hdr-opt=1:repeat-headers=1:colorprim=bt2020:transfer=smpte2084:colormatrix=bt2020nc"]);
                    }
                    break;
                case "libaom-av1":
                    arguments.AddRange(["-cpu-used", "6", "-pix_fmt", preserveHdr ? "yuv420p10le" : "yuv420p"]);
                    break;
                case "libvpx-vp9":
                    arguments.AddRange(["-deadline", "good", "-cpu-used", "2",
                        "-pix_fmt", preserveHdr ? "yuv420p10le" : "yuv420p"]);
                    break;
                case "mpeg2video":
                case "wmv2":
                case "flv1":
                case "mpeg4":
                    arguments.AddRange(["-pix_fmt", "yuv420p"]);
                    break;
            }
            arguments.AddRange(["-b:v", $"{bitrate}k"]);
            // Two-pass leaves out maxrate and bufsize. ReplaceRateControl rewrites only options
            // that are present, so retries keep whichever shape was built.
            if (!settings.TwoPass)
            {
                arguments.AddRange([
                    "-maxrate", $"{Math.Max(bitrate + 1, (int)Math.Round(bitrate * 1.5))}k",
                    "-bufsize", $"{bitrate * 2}k"
                ]);
            }
            return;
        }

        int quality = settings.Quality;
        switch (encoder)
        {
            case "libx264":
                arguments.AddRange(["-preset", "medium", "-crf", quality.ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p"]);
                return;
            case "libx265":
                arguments.AddRange(["-preset", "medium", "-crf", quality.ToString(CultureInfo.InvariantCulture),
                    "-pix_fmt", preserveHdr ? "yuv420p10le" : "yuv420p"]);
                if (preserveHdr)
                {
                    arguments.AddRange(["-x265-params",
                        "hdr-opt=1:repeat-headers=1:colorprim=bt2020:transfer=smpte2084:colormatrix=bt2020nc"]);
                }
                return;
            case "libaom-av1":
                // For AV1 and VP9, -b:v 0 together with -crf selects pure constant-quality
                // encoding.
                arguments.AddRange(["-crf", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0",
                    "-cpu-used", "6", "-pix_fmt", preserveHdr ? "yuv420p10le" : "yuv420p"]);
                return;
            case "libvpx-vp9":
                arguments.AddRange(["-crf", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0",
                    "-deadline", "good", "-cpu-used", "2", "-pix_fmt", preserveHdr ? "yuv420p10le" : "yuv420p"]);
                return;
            case "mpeg2video":
                // MPEG-2 and FLV use Quality as a q scale clamped to 2–10 and MPEG-4 to 2–8, while
                // WMV2 ignores it and uses 4 Mbit/s.
                arguments.AddRange(["-q:v", Math.Clamp(quality, 2, 10).ToString(CultureInfo.InvariantCulture),
                    "-pix_fmt", "yuv420p"]);
                return;
            case "wmv2":
                arguments.AddRange(["-b:v", "4M", "-pix_fmt", "yuv420p"]);
                return;
            case "flv1":
                arguments.AddRange(["-q:v", Math.Clamp(quality, 2, 10).ToString(CultureInfo.InvariantCulture),
                    "-pix_fmt", "yuv420p"]);
                return;
            case "mpeg4":
                arguments.AddRange(["-q:v", Math.Clamp(quality, 2, 8).ToString(CultureInfo.InvariantCulture)]);
                return;
        }

        if (encoder.EndsWith("_nvenc", StringComparison.Ordinal))
        {
            arguments.AddRange(["-preset", "p5", "-rc", "vbr", "-cq", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0"]);
        }
        else if (encoder.EndsWith("_qsv", StringComparison.Ordinal))
        {
            arguments.AddRange(["-global_quality", quality.ToString(CultureInfo.InvariantCulture)]);
        }
        else if (encoder.EndsWith("_amf", StringComparison.Ordinal))
        {
            arguments.AddRange(["-quality", "balanced", "-qp_i", quality.ToString(CultureInfo.InvariantCulture), "-qp_p", quality.ToString(CultureInfo.InvariantCulture)]);
        }
    }

    /// <summary>
    /// Average-bitrate mode uses the setting clamped to 100–200000 kbit/s. Target-size mode
    /// converts MiB to kilobits per second of duration, then subtracts the audio bitrate (at least
    /// 64) and the larger of 786.432/seconds and 1.5% of the total. Example: 100 MiB over 600 s is
    /// 1398.1 kbit/s; reserving 128 + 20.97 leaves 1249.
    /// </summary>
    private static int ResolveVideoBitrateKbps(ConversionSettings settings, TimeSpan duration)
    {
        if (settings.RateMode == EncodingRateMode.AverageBitrate)
            return Math.Clamp(settings.VideoBitrateKbps, 100, 200_000);
        if (duration <= TimeSpan.Zero)
            throw new InvalidOperationException(L("Target file size requires media with a known duration."));
        // checked makes an oversized TargetSizeMb throw OverflowException instead of wrapping
        // around.
        double totalKbps = checked(settings.TargetSizeMb * 1024L * 1024L) * 8d / 1000d / duration.TotalSeconds;
        double containerOverheadKbps = 786.432 / duration.TotalSeconds;
        double reservedKbps = Math.Max(64, settings.AudioBitrate) + Math.Max(containerOverheadKbps, totalKbps * 0.015);
        int target = (int)Math.Floor(totalKbps - reservedKbps);
        // A target under 100 kbit/s is refused rather than quietly raised; 5 MiB for an hour, for
        // instance, goes negative and throws.
        if (target < 100)
            throw new InvalidOperationException(
                L("The target size is too small for this duration and audio bitrate."));
        return Math.Clamp(target, 100, 200_000);
    }

    /// <summary>
    /// Shared finishing step for the join builders. It optionally derives a first-pass argument
    /// list and pass-log prefix, attaches a target-size plan, appends the output pair, and packs
    /// everything into a new FfmpegJob.
    /// </summary>
    private static FfmpegJob CompleteJob(
        string inputPath,
        string finalPath,
        string temporaryPath,
        List<string> arguments,
        TimeSpan expectedDuration,
        string effectiveEncoder,
        ConversionSettings settings,
        IReadOnlyList<string>? auxiliaryPaths = null,
        StreamManifest? expectedManifest = null,
        string? decisionNote = null)
    {
        TargetSizePlan? sizePlan = null;
        IReadOnlyList<string>? firstPassArguments = null;
        string? passLogPrefix = null;
        if (settings.RateMode != EncodingRateMode.Quality && settings.TwoPass)
        {
            if (!SupportsTwoPass(effectiveEncoder))
            {
                throw new InvalidOperationException(L("Two-pass encoding is not supported by the selected encoder."));
            }
            // Pass logs live under the system temp folder with a random prefix, so parallel jobs
            // never share log files.
            string logDirectory = Path.Combine(Path.GetTempPath(), "FreeVideoConverter", "PassLogs");
            Directory.CreateDirectory(logDirectory);
            passLogPrefix = CreatePassLogPrefix(logDirectory);
            // The first pass copies the arguments as they stand: same inputs, filters and rate
            // options, but without an output yet. It then drops audio, subtitles and data and
            // writes to the null muxer.
            var firstPass = new List<string>(arguments);
            firstPass.AddRange(["-an", "-sn", "-dn", "-pass", "1",
                "-passlogfile", passLogPrefix, "-f", "null", "-y", "NUL"]);
            firstPassArguments = firstPass;
            // The main list becomes pass 2 and reads the statistics from the same prefix.
            arguments.AddRange(["-pass", "2", "-passlogfile", passLogPrefix]);
        }
        // The plan stores the target in bytes, the tolerance as a fraction (5% becomes 0.05), the
        // computed video bitrate and the attempt limit, each clamped to the validated ranges.
        if (settings.RateMode == EncodingRateMode.TargetSize)
        {
            sizePlan = new TargetSizePlan(
                checked(settings.TargetSizeMb * 1024L * 1024L),
                Math.Clamp(settings.TargetSizeTolerancePercent, 1, 20) / 100d,
                ResolveVideoBitrateKbps(settings, expectedDuration),
                Math.Clamp(settings.TargetSizeMaximumAttempts, 1, 5));
        }
        // The output pair is always the last two entries of the main list.
        arguments.AddRange(["-y", temporaryPath]);
        return new FfmpegJob(
            inputPath,
            finalPath,
            temporaryPath,
            arguments,
            expectedDuration,
            effectiveEncoder,
            firstPassArguments,
            passLogPrefix,
            auxiliaryPaths,
            expectedManifest,
            decisionNote,
            sizePlan);
    }

    /// <summary>
    /// Builds the next attempt after an encode landed off target. The bitrate is moved by the size
    /// error spread over the duration, then the rate options and pass log are rewritten in copies
    /// of the argument lists. The plan records the new bitrate so a further retry starts from it.
    /// </summary>
    internal static FfmpegJob CreateTargetSizeRetry(FfmpegJob source, long actualBytes)
    {
        TargetSizePlan plan = source.SizePlan ?? throw new InvalidOperationException("This FFmpeg job has no target-size plan.");
        if (source.ExpectedDuration <= TimeSpan.Zero)
            throw new InvalidOperationException("A target-size retry requires a known duration.");
        // Example: target 104,857,600 bytes, actual 110,000,000, 600 s. The 5,142,400-byte excess
        // is 68.57 kbit/s, so 1249 becomes 1180.
        double neededAdjustment = (plan.TargetBytes - actualBytes) * 8d / 1000d / source.ExpectedDuration.TotalSeconds;
        int correctedBitrate = (int)Math.Round(plan.VideoBitrateKbps + neededAdjustment, MidpointRounding.AwayFromZero);
        // If the encoder rounded extremely close to the target, force one more nontrivial adjustment.
        correctedBitrate = Math.Clamp(correctedBitrate, 100, 200_000);
        // If clamping or rounding leaves the bitrate unchanged, it is moved by 1 kbit/s toward the
        // target so the retry always differs from the last attempt.
        if (correctedBitrate == plan.VideoBitrateKbps)
            correctedBitrate = Math.Clamp(correctedBitrate + (actualBytes < plan.TargetBytes ? 1 : -1), 100, 200_000);
        // A fresh prefix in the same directory gives the retry's first pass its own log files.
        string? newPassLog = source.PassLogPrefix is null
            ? null
            : CreatePassLogPrefix(Path.GetDirectoryName(source.PassLogPrefix)!);
        IReadOnlyList<string> arguments = ReplaceRateControl(source.Arguments, correctedBitrate, newPassLog);
        IReadOnlyList<string>? firstPass = source.FirstPassArguments is null
            ? null
            : ReplaceRateControl(source.FirstPassArguments, correctedBitrate, newPassLog);
        return source with
        {
            Arguments = arguments,
            FirstPassArguments = firstPass,
            PassLogPrefix = newPassLog,
            SizePlan = plan with { VideoBitrateKbps = correctedBitrate }
        };
    }

    /// <summary>
    /// Returns a copy in which the value after each -b:v, -maxrate, -bufsize and, when a prefix is
    /// given, -passlogfile is replaced. It uses AddVideo's 1.5× and 2× rules; missing options are
    /// not added and the source list stays unchanged.
    /// </summary>
    private static IReadOnlyList<string> ReplaceRateControl(
        IReadOnlyList<string> source,
        int bitrateKbps,
        string? passLogPrefix)
    {
        var copy = source.ToList();
        for (int i = 0; i + 1 < copy.Count; i++)
        {
            switch (copy[i])
            {
                case "-b:v": copy[i + 1] = $"{bitrateKbps}k"; break;
                case "-maxrate": copy[i + 1] = $"{Math.Max(bitrateKbps + 1, (int)Math.Round(bitrateKbps * 1.5))}k"; break;
                case "-bufsize": copy[i + 1] = $"{bitrateKbps * 2}k"; break;
                case "-passlogfile" when passLogPrefix is not null: copy[i + 1] = passLogPrefix; break;
            }
        }
        return copy;
    }

    private static string CreatePassLogPrefix(string directory)
    {
        Directory.CreateDirectory(directory);
        // "fvc-" plus a 32-hex-digit GUID makes the prefix unique.
        return Path.Combine(directory, "fvc-" + Guid.NewGuid().ToString("N"));
    }

    private static bool SupportsTwoPass(string encoder) =>
        encoder is "libx264" or "libx265" or "mpeg4" or "mpeg2video" or "libvpx-vp9";

    /// <summary>
    /// A preset offers two-pass only when it encodes video with one of the encoders SupportsTwoPass
    /// accepts.
    /// </summary>
    public static bool SupportsTwoPassPreset(ConversionPreset preset) =>
        preset.SupportsVideo && !preset.IsRemux && SupportsTwoPass(preset.VideoEncoder);

    /// <summary>
    /// Maps the first subtitle stream of the given input and sets its codec, language, title and
    /// default/forced flags for output subtitle number outputSubtitleIndex. A null input adds
    /// nothing.
    /// </summary>
    private static void AddEmbeddedSubtitleTrack(
        List<string> arguments,
        MediaItem item,
        string containerExtension,
        int? inputIndex,
        int outputSubtitleIndex)
    {
        if (inputIndex is not int subtitleInput) return;

        arguments.AddRange(["-map", $"{subtitleInput}:s:0"]);
        string inputExtension = Path.GetExtension(item.SubtitlePath!).ToLowerInvariant();
        // MKV keeps ASS/SSA styling as ass and stores other text formats as srt, while MP4, M4V
        // and MOV use mov_text. Any other container throws.
        string ffmpegCodec = containerExtension.ToLowerInvariant() switch
        {
            ".mkv" => inputExtension is ".ass" or ".ssa" ? "ass" : "srt",
            ".mp4" or ".m4v" or ".mov" => "mov_text",
            _ => throw new InvalidOperationException(L("The selected output cannot contain an editable subtitle track."))
        };
        arguments.AddRange([$"-c:s:{outputSubtitleIndex}", ffmpegCodec]);

        string language = SanitizeMetadataValue(item.SubtitleLanguage, 32) ?? "und";
        string? title = SanitizeMetadataValue(item.SubtitleTitle, 256);
        // MP4-family containers carry a track name in handler_name, Matroska in title.
        string titleField = containerExtension is ".mp4" or ".m4v" or ".mov" ? "handler_name" : "title";
        // Example: "en" becomes "eng" through CultureInfo. An unknown tag, or one without a
        // three-letter form, becomes "und".
        if (containerExtension is ".mp4" or ".m4v" or ".mov" && language.Length != 3)
        {
            // The MP4/MOV muxers keep only three-letter (ISO 639-2) codes.
            try { language = CultureInfo.GetCultureInfo(language).ThreeLetterISOLanguageName; }
            catch (CultureNotFoundException) { language = string.Empty; }
            if (language.Length != 3) language = "und";
        }
        arguments.AddRange([
            $"-metadata:s:s:{outputSubtitleIndex}", "language=" + language
        ]);
        if (!string.IsNullOrWhiteSpace(title))
        {
            arguments.AddRange([$"-metadata:s:s:{outputSubtitleIndex}", titleField + "=" + title]);
        }

        // Disposition "0" sets neither default nor forced.
        string disposition = (item.SubtitleDefault, item.SubtitleForced) switch
        {
            (true, true) => "default+forced",
            (true, false) => "default",
            (false, true) => "forced",
            _ => "0"
        };
        arguments.AddRange([$"-disposition:s:{outputSubtitleIndex}", disposition]);
    }

    /// <summary>
    /// A null or blank encoder disables audio with -an. Otherwise -c:a is set, plus a bitrate when
    /// it applies.
    /// </summary>
    private static void AddAudio(List<string> arguments, string? encoder, int bitrate)
    {
        if (string.IsNullOrWhiteSpace(encoder))
        {
            arguments.Add("-an");
            return;
        }

        arguments.AddRange(["-c:a", encoder]);
        // flac, pcm_s16le and copy take no bitrate, and a bitrate of 0 or less adds none either.
        if (encoder is not "flac" and not "pcm_s16le" and not "copy" && bitrate > 0)
        {
            arguments.AddRange(["-b:a", $"{bitrate}k"]);
        }
    }

    /// <summary>
    /// Adds one -map per track as input:type:index, such as 0:a:2. Output order follows list order,
    /// which AddMappedTrackMetadata relies on.
    /// </summary>
    private static void AddTrackMaps(
        List<string> arguments,
        int inputIndex,
        string streamType,
        IReadOnlyList<MappedTrack> tracks)
    {
        foreach (MappedTrack track in tracks)
            arguments.AddRange(["-map", $"{inputIndex}:{streamType}:{track.SourceIndex}"]);
    }

    /// <summary>
    /// Walks trackCount tracks, giving a default record to positions without a metadata entry, and
    /// keeps the selected ones with their source index. Without preserveAll only the first selected
    /// track remains: selected tracks 0 and 2 of three give just 0.
    /// </summary>
    private static List<MappedTrack> ResolveSelectedTracks(
        IReadOnlyList<MediaTrackMetadata> metadata,
        int trackCount,
        bool preserveAll)
    {
        var selected = new List<MappedTrack>();
        for (int index = 0; index < trackCount; index++)
        {
            MediaTrackMetadata track = index < metadata.Count
                ? metadata[index]
                : new MediaTrackMetadata(null, null, true, false, false, false, false, false, false);
            if (track.IsSelected) selected.Add(new MappedTrack(index, track));
        }
        if (!preserveAll && selected.Count > 1) selected.RemoveRange(1, selected.Count - 1);
        return selected;
    }

    /// <summary>
    /// Output stream indices count per type from 0 in map order, so the n-th entry labels the n-th
    /// mapped stream of that type. The disposition is written even without a language or title.
    /// </summary>
    private static void AddMappedTrackMetadata(
        List<string> arguments,
        IReadOnlyList<MediaTrackMetadata> tracks,
        string streamType,
        bool preserveMetadata)
    {
        if (!preserveMetadata || tracks.Count == 0) return;
        for (int index = 0; index < tracks.Count; index++)
        {
            MediaTrackMetadata track = tracks[index];
            string? language = SanitizeMetadataValue(track.Language, 32);
            string? title = SanitizeMetadataValue(track.Title, 256);
            if (!string.IsNullOrWhiteSpace(language))
                arguments.AddRange([$"-metadata:s:{streamType}:{index}", "language=" + language]);
            if (!string.IsNullOrWhiteSpace(title))
                arguments.AddRange([$"-metadata:s:{streamType}:{index}", "title=" + title]);
            arguments.AddRange([$"-disposition:{streamType}:{index}", track.FfmpegDisposition]);
        }
    }

    /// <summary>
    /// Removes control characters, trims, and cuts to the length limit. Null, blank or all-control
    /// input gives null, which callers treat as absent.
    /// </summary>
    private static string? SanitizeMetadataValue(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string clean = new(value.Where(character => !char.IsControl(character)).ToArray());
        clean = clean.Trim();
        return clean.Length == 0 ? null : clean[..Math.Min(maximumLength, clean.Length)];
    }

    /// <summary>
    /// With PreserveAllTracks, maps the selected subtitle tracks from input 0. MKV copies them and
    /// also maps any attachments with optional 0:t?, and MP4/MOV/M4V convert them to mov_text.
    /// Other containers get the maps without a subtitle codec.
    /// </summary>
    private static void AddPreservedAuxiliaryStreams(
        List<string> arguments,
        ConversionSettings settings,
        string extension,
        IReadOnlyList<MappedTrack> selectedSubtitles)
    {
        if (!settings.PreserveAllTracks) return;

        AddTrackMaps(arguments, 0, "s", selectedSubtitles);

        if (extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase))
        {
            arguments.AddRange(["-c:s", "copy", "-map", "0:t?", "-c:t", "copy"]);
        }
        else if (extension is ".mp4" or ".mov" or ".m4v")
        {
            arguments.AddRange(["-c:s", "mov_text"]);
        }
    }

    /// <summary>
    /// Clips with no selected audio are ignored here because the join fills them with silence.
    /// Counts [2, 0, 2] give 2 with preservation; [1, 2] throws. Without preservation any audible
    /// clip gives 1.
    /// </summary>
    private static int ResolveJoinedAudioTrackCount(
        IReadOnlyList<List<MappedTrack>> selectedTracks,
        ConversionSettings settings,
        bool videoOutput)
    {
        int[] distinctCounts = selectedTracks.Select(tracks => tracks.Count)
            .Where(count => count > 0).Distinct().ToArray();
        if (distinctCounts.Length == 0) return 0;
        if (!settings.PreserveAllTracks) return 1;
        if (distinctCounts.Length != 1)
        {
            throw new InvalidOperationException(
                L("Preserving every audio track requires each audible clip to have the same number of audio tracks."));
        }
        if (!videoOutput && distinctCounts[0] > 1)
        {
            throw new InvalidOperationException(
                L("The selected audio format cannot contain multiple joined audio tracks. Turn off track preservation or choose an MKV video profile."));
        }
        return distinctCounts[0];
    }

    /// <summary>
    /// Unlike the audio check, zero counts take part, so one clip with a subtitle track and one
    /// without fails. Attachments and subtitles are then limited to the containers able to carry
    /// them.
    /// </summary>
    private static void ValidateJoinedAuxiliaryStreams(
        IReadOnlyList<MediaItem> items,
        IReadOnlyList<List<MappedTrack>> selectedSubtitles,
        ConversionSettings settings,
        bool videoOutput)
    {
        if (!settings.PreserveAllTracks || !videoOutput) return;
        if (selectedSubtitles.Select(tracks => tracks.Count).Distinct().Count() > 1)
        {
            throw new InvalidOperationException(
                L("Preserving subtitles requires every clip to have the same subtitle-track layout."));
        }
        if (items.Select(item => item.AttachmentTrackCount).Distinct().Count() > 1)
        {
            throw new InvalidOperationException(
                L("Preserving attachments requires every clip to have the same attachment-track layout."));
        }
        bool hasPreservedStreams = selectedSubtitles.Any(tracks => tracks.Count > 0);
        if (hasPreservedStreams && settings.Preset.Extension is not ".mkv" and not ".mp4" and not ".mov" and not ".m4v")
        {
            throw new InvalidOperationException(
                L("The selected output format cannot preserve joined subtitle tracks. Choose MKV or turn off strict track preservation."));
        }
        if (items.Any(item => item.AttachmentTrackCount > 0) &&
            !settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(L("Only MKV can preserve joined attachment tracks in this build."));
        }
    }

    /// <summary>
    /// Maps subtitles and attachments from the concat-demuxer input rather than from the filter
    /// graph. Subtitles are copied for MKV and converted to mov_text otherwise, and attachments are
    /// added only for MKV.
    /// </summary>
    private static void AddJoinedAuxiliaryStreams(
        List<string> arguments,
        IReadOnlyList<MediaItem> items,
        ConversionSettings settings,
        int? concatenatedInput,
        IReadOnlyList<MappedTrack> selectedSubtitles)
    {
        if (!settings.PreserveAllTracks || concatenatedInput is null) return;
        if (selectedSubtitles.Count > 0)
        {
            AddTrackMaps(arguments, concatenatedInput.Value, "s", selectedSubtitles);
            arguments.AddRange(settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
                ? ["-c:s", "copy"] : ["-c:s", "mov_text"]);
        }
        if (items[0].AttachmentTrackCount > 0 && settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase))
            arguments.AddRange(["-map", $"{concatenatedInput}:t?", "-c:t", "copy"]);
    }

    /// <summary>
    /// Writes a hidden ffconcat file with a random name in the output folder, listing every item's
    /// absolute path. Single quotes are closed, escaped and reopened: a file named it's.mp4 is
    /// written as 'it'\''s.mp4'.
    /// </summary>
    private static string CreateConcatList(IReadOnlyList<MediaItem> items, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        string path = Path.Combine(outputDirectory, $".free-video-converter-{Guid.NewGuid():N}.ffconcat");
        var lines = new List<string> { "ffconcat version 1.0" };
        foreach (MediaItem item in items)
        {
            lines.Add("file '" + Path.GetFullPath(item.FilePath).Replace("'", "'\\''") + "'");
        }
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Clips each included chapter to the trim window and moves it onto the output timeline.
    /// Example: a 5–40 s chapter with a 10–30 s trim and a 100 s offset becomes 100–120 s. Chapters
    /// entirely outside the window are dropped, and an unknown duration leaves the end unbounded.
    /// </summary>
    internal static IReadOnlyList<MediaChapter> BuildAdjustedChapters(MediaItem item, TimeSpan outputOffset)
    {
        TimeSpan trimStart = item.TrimStart ?? TimeSpan.Zero;
        TimeSpan trimEnd = item.TrimEnd ?? (item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.MaxValue);
        var adjusted = new List<MediaChapter>();
        foreach (MediaChapter chapter in ChapterTimelineService
                     .MakeLinear(item.Chapters.Where(chapter => chapter.IsIncluded), item.Duration))
        {
            TimeSpan start = chapter.Start > trimStart ? chapter.Start : trimStart;
            TimeSpan end = chapter.End < trimEnd ? chapter.End : trimEnd;
            if (end <= start)
                continue;
            adjusted.Add(new MediaChapter
            {
                Title = chapter.Title,
                Start = outputOffset + (start - trimStart),
                End = outputOffset + (end - trimStart),
                IsIncluded = true
            });
        }
        return adjusted;
    }

    /// <summary>
    /// Chapters are laid end to end using the same clip lengths the concat uses. A clip without
    /// usable chapters gets one chapter titled with the item's Title spanning its length, if that
    /// length is positive.
    /// </summary>
    private static List<MediaChapter> BuildJoinedChapters(
        IReadOnlyList<MediaItem> items,
        IReadOnlyList<TimeSpan> durations)
    {
        var chapters = new List<MediaChapter>();
        TimeSpan offset = TimeSpan.Zero;
        for (int i = 0; i < items.Count; i++)
        {
            IReadOnlyList<MediaChapter> adjusted = BuildAdjustedChapters(items[i], offset);
            if (adjusted.Count > 0)
                chapters.AddRange(adjusted);
            else if (durations[i] > TimeSpan.Zero)
                chapters.Add(new MediaChapter
                    { Title = items[i].Title, Start = offset, End = offset + durations[i] });
            offset += durations[i];
        }
        return chapters;
    }

    /// <summary>
    /// Writes a hidden ffmetadata file with millisecond timestamps; each chapter ends at least 1 ms
    /// after it starts, so a 0–0 chapter becomes 0–1. The UTF-8 encoding is written without a
    /// byte-order mark so the file begins directly with the ;FFMETADATA1 header.
    /// </summary>
    private static string CreateChapterMetadata(IReadOnlyList<MediaChapter> chapters, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        string path = Path.Combine(outputDirectory, $".free-video-converter-{Guid.NewGuid():N}.ffmetadata");
        var lines = new List<string> { ";FFMETADATA1" };
        foreach (MediaChapter chapter in chapters)
        {
            long start = Math.Max(0, (long)Math.Round(chapter.Start.TotalMilliseconds));
            long end = Math.Max(start + 1, (long)Math.Round(chapter.End.TotalMilliseconds));
            lines.Add("[CHAPTER]");
            lines.Add("TIMEBASE=1/1000");
            lines.Add($"START={start}");
            lines.Add($"END={end}");
            lines.Add("title=" + EscapeFfmetadata(chapter.Title));
        }
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Drops control characters and caps the title at 256 characters. Backslashes are escaped first
    /// so the backslashes added for =, ; and # are not doubled.
    /// </summary>
    private static string EscapeFfmetadata(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        string clean = new(value.Where(character => !char.IsControl(character)).Take(256).ToArray());
        return clean.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("=", "\\=", StringComparison.Ordinal)
            .Replace(";", "\\;", StringComparison.Ordinal)
            .Replace("#", "\\#", StringComparison.Ordinal);
    }

    private static bool SupportsChapters(string extension) =>
        extension is ".mkv" or ".mp4" or ".m4v" or ".mov";

    /// <summary>
    /// Preserve tags BT.2020 with the source transfer, or smpte2084 when it is missing; otherwise
    /// everything is tagged BT.709. Non-HDR items get no tags.
    /// </summary>
    private static void AddHdrOutputTags(List<string> arguments, MediaItem item, HdrHandling handling)
    {
        if (!IsHdr(item)) return;
        arguments.AddRange(handling == HdrHandling.Preserve
            ? ["-color_primaries", "bt2020", "-color_trc", item.HdrTransfer ?? "smpte2084", "-colorspace", "bt2020nc"]
            : ["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709"]);
    }

    /// <summary>
    /// A non-HDR item returns Auto, which none of the callers treat as tone mapping or preserving.
    /// For HDR, an explicit setting wins, and Auto picks Preserve only for presets that can carry
    /// HDR.
    /// </summary>
    private static HdrHandling ResolveHdrHandling(MediaItem item, ConversionSettings settings)
    {
        if (!IsHdr(item)) return HdrHandling.Auto;
        if (settings.HdrHandling != HdrHandling.Auto) return settings.HdrHandling;
        return PresetCanPreserveHdr(settings.Preset) ? HdrHandling.Preserve : HdrHandling.ToneMapToSdr;
    }

    private static bool PresetCanPreserveHdr(ConversionPreset preset) =>
        preset.VideoEncoder is "libx265" or "libaom-av1" or "libvpx-vp9";

    /// <summary>
    /// Only PQ (smpte2084) and HLG (arib-std-b67) transfers count as HDR.
    /// </summary>
    private static bool IsHdr(MediaItem item) =>
        item.HdrTransfer is "smpte2084" or "arib-std-b67";

    private static bool IsHardwareEncoder(string encoder) =>
        encoder.EndsWith("_nvenc", StringComparison.Ordinal) ||
        encoder.EndsWith("_qsv", StringComparison.Ordinal) ||
        encoder.EndsWith("_amf", StringComparison.Ordinal);

    /// <summary>
    /// Produces an absolute path that survives the subtitles filter's option parsing. Backslashes
    /// become forward slashes, and colons (such as a drive letter), single quotes and square
    /// brackets are escaped.
    /// </summary>
    private static string EscapeSubtitlePath(string path)
    {
        string value = Path.GetFullPath(path).Replace("\\", "/");
        return value
            .Replace(":", "\\:", StringComparison.Ordinal)
            .Replace("'", "'\\\\\\''", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Seconds with up to three decimals in invariant culture; 83.5 s gives "83.5".
    /// </summary>
    private static string FormatTime(TimeSpan time) =>
        time.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the file extension is checked, without regard to case.
    /// </summary>
    private static bool IsStillImage(string path) =>
        new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff" }
            .Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Looks up the localized text for the English message and fills its {0}-style placeholders.
    /// </summary>
    private static string L(string english, params object[] arguments) =>
        LocalizationService.Current.Text(english, arguments);

    /// <summary>
    /// A named resolution gives a fixed 16:9 canvas, and an unrecognised name falls back to
    /// 1280×720. Same as source uses the first item's cropped and rotated size rounded down to
    /// even, so 1920×1081 gives 1920×1080.
    /// </summary>
    private static (int Width, int Height) ResolveJoinCanvas(MediaItem first, string resolution)
    {
        if (resolution != "Same as source")
        {
            return resolution switch
            {
                "4K (2160p)" => (3840, 2160),
                "Full HD (1080p)" => (1920, 1080),
                "HD (720p)" => (1280, 720),
                "SD (480p)" => (854, 480),
                "Mobile (360p)" => (640, 360),
                _ => (1280, 720)
            };
        }

        int width = Math.Max(2, first.Width - first.CropLeft - first.CropRight);
        int height = Math.Max(2, first.Height - first.CropTop - first.CropBottom);
        if (first.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270)
        {
            (width, height) = (height, width);
        }
        return ((width / 2) * 2, (height / 2) * 2);
    }

    /// <summary>
    /// A parsable label such as "25 fps" wins. Otherwise the first item's rate clamped to 1–120 is
    /// used, or 30 when that rate is unknown.
    /// </summary>
    private static double ResolveJoinFrameRate(MediaItem first, string frameRate)
    {
        if (double.TryParse(frameRate.Replace(" fps", ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double chosen))
        {
            return chosen;
        }
        return first.FrameRate > 0 ? Math.Clamp(first.FrameRate, 1, 120) : 30;
    }

    /// <summary>
    /// SourceIndex is the track's position among the source's streams of its type, used in
    /// specifiers such as a:1.
    /// </summary>
    private sealed record MappedTrack(int SourceIndex, MediaTrackMetadata Metadata);
}
