/*
 * Builds OnlineInputSource values from fetched online media details and chosen formats, either for
 * one selection or for every item of a playlist under quality rules. GetPlaylistSourcesAsync lists
 * the playlist's URLs and fetches each item's formats. It filters the video formats by the limits
 * and preferences, picks audio through SelectAudio, and hands both to CreateSource. Items that
 * fail with the listed exception types are counted as unavailable rather than stopping the run.
 * Format choice always takes the last match in list order. The describe and codec helpers
 * normalise codec strings for matching and for display labels.
 */
using FreeVideoConverter.Models;
using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Services;

public static class OnlineInputSelection
{
    /// <summary>
    /// Checks the selection, folds a combined format's own audio into the audio slot, and derives
    /// the download options, the display title and description, and the stream metadata.
    /// </summary>
    public static OnlineInputSource CreateSource(OnlineMediaInfo info, OnlineFormatInfo? video, OnlineFormatInfo? audio, bool audioOnly)
    {
        ArgumentNullException.ThrowIfNull(info);
        // && binds tighter than ||, so audio-only needs an audio format that has audio, and
        // otherwise a video format that has video; for example, audioOnly false with a null video
        // throws here.
        if (audioOnly && audio?.HasAudio != true
            || !audioOnly && video?.HasVideo != true)
        {
            throw new InvalidDataException(LocalizationService.Current.Text(
                "Select a source format to continue."));
        }

        // The check above guarantees video is non-null whenever audioOnly is false, which is what
        // makes the null-forgiving uses below hold.
        if (!audioOnly && video!.HasAudio)
        {
            // A combined format already carries audio, so a separate audio format with a different
            // id is rejected; passing the same format again is accepted.
            if (audio is not null && audio.FormatId != video.FormatId)
            {
                throw new InvalidDataException(
                    "The selected combined source already includes its audio track.");
            }
            // From here on, audio describes the combined format's own track, so HasAudio,
            // AudioCodec and the description reflect it.
            audio = video;
        }

        // VideoOnly is set only when no audio was chosen and the media offers no standalone audio
        // format at all. For combined formats, AudioFormatId stays null and the audio travels with
        // VideoFormatId.
        OnlineDownloadOptions options = new()
        {
            AudioOnly = audioOnly,
            VideoOnly = !audioOnly && !video!.HasAudio && audio is null
                && !info.Formats.Any(format => format.HasAudio && !format.HasVideo),
            Container = null,
            VideoFormatId = audioOnly ? null : video!.FormatId,
            VideoFormatIncludesAudio = !audioOnly && video!.HasAudio,
            AudioFormatId = audioOnly || !video!.HasAudio ? audio?.FormatId : null
        };
        OnlineMediaService.BuildFormatArguments(options, playlist: false);

        // The title falls back from Title to Id, then to Url.
        string title = string.IsNullOrWhiteSpace(info.Title) ? info.Id : info.Title;
        if (string.IsNullOrWhiteSpace(title))
        {
            title = info.Url;
        }
        string description = audioOnly ? DescribeAudio(audio!) : DescribeVideo(video!);
        if (!audioOnly && audio is not null)
        {
            // With a combined format, audio is the video itself, giving for example "1080p · 30
            // fps · H.264 · MP4 · AAC · 128 kbps · MP4".
            description += " · " + DescribeAudio(audio);
        }

        // Title and description are cut to 1024 characters.
        return new OnlineInputSource
        {
            Url = OnlineInputSource.CanonicalizeUrl(info.Url),
            Title = title.Length > 1024 ? title[..1024] : title,
            MediaId = info.Id,
            InputFormatDescription = description.Length > 1024 ? description[..1024] : description,
            DownloadOptions = options,
            ThumbnailUrl = info.ThumbnailUrl,
            DurationSeconds = info.DurationSeconds,
            Width = audioOnly ? null : video!.Width,
            Height = audioOnly ? null : video!.Height,
            Fps = audioOnly ? null : video!.Fps,
            HasVideo = !audioOnly,
            HasAudio = audio?.HasAudio == true,
            VideoCodec = audioOnly ? "none" : video!.VideoCodec,
            AudioCodec = audio?.AudioCodec ?? "none",
            EstimatedFileSizeBytes = EstimateSize(audioOnly ? null : video, audio)
        };
    }

    public static async Task<OnlineSourceBuildResult> GetPlaylistSourcesAsync(
        string url,
        OnlineSourceQualitySnapshot rules,
        CancellationToken cancellationToken,
        IProgress<(int Completed, int Total)>? progress = null,
        OnlineFormatService? service = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        service ??= new OnlineFormatService();
        var playlist = await service.GetPlaylistItemsAsync(url, cancellationToken).ConfigureAwait(false);
        var urls = playlist.Urls;
        // Starts from the items the playlist listing already reported as unavailable; failed items
        // are added on top of that.
        int unavailable = playlist.UnavailableItems;
        var sources = new List<OnlineInputSource>(urls.Count);
        for (int index = 0; index < urls.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is reported before and after each item, so a caller sees (i, n) while item
            // i is in progress and (i+1, n) once it finishes.
            progress?.Report((index, urls.Count));
            try
            {
                var media = await service.GetAvailableFormatsAsync(
                    urls[index], playlist: false, cancellationToken)
                    .ConfigureAwait(false);
                // A format with no known height or fps compares as false against a set limit, so
                // it is excluded whenever that limit is set.
                var limitedVideos = media.Formats.Where(format => format.HasVideo
                    && (!rules.MaximumHeight.HasValue || format.Height <= rules.MaximumHeight.Value)
                    && (!rules.MaximumFps.HasValue || format.Fps <= rules.MaximumFps.Value))
                    .ToArray();
                var preferredLimited = limitedVideos.Where(format =>
                    (rules.PreferredVideoCodec is null || OnlineInputSelection.CodecFamily(format.VideoCodec) == rules.PreferredVideoCodec)
                    && (rules.PreferredExtension is null
                        || format.Extension.Equals(rules.PreferredExtension, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                // Prefers the last format that matches both codec family and extension, and
                // otherwise takes the last format within the limits.
                var video = rules.AudioOnly
                    ? null
                    : preferredLimited.LastOrDefault() ?? limitedVideos.LastOrDefault();
                var mediaForAudio = media;
                var standaloneAudio = media.Formats.Where(format => format.HasAudio && !format.HasVideo).ToArray();
                if (rules.AudioOnly && standaloneAudio.Length == 0)
                {
                    standaloneAudio = media.Formats.Where(format => format.HasAudio).ToArray();
                }
                // Audio preferences are applied by narrowing the format list itself, and the
                // narrowed list is used only when something matches. That is why SelectAudio
                // receives null preferences.
                var preferredAudio = standaloneAudio.Where(format =>
                    (rules.PreferredAudioCodec is null || CodecFamily(format.AudioCodec) == rules.PreferredAudioCodec)
                    && (rules.PreferredAudioLanguage is null || format.Language == rules.PreferredAudioLanguage))
                    .ToArray();
                if (preferredAudio.Length != 0)
                {
                    mediaForAudio = media with { Formats = preferredAudio };
                }
                // When the chosen video has its own audio, SelectAudio returns the video format
                // itself.
                var audio = SelectAudio(mediaForAudio, video, rules.AudioOnly, null, null);
                if (!rules.AudioOnly && video is null)
                {
                    throw new InvalidDataException(LocalizationService.Current.Text(
                        "Playlist item {0} has no source format within the selected quality limit.", index + 1));
                }
                if (rules.AudioOnly && audio is null)
                {
                    throw new InvalidDataException(LocalizationService.Current.Text(
                        "Playlist item {0} has no available audio track.", index + 1));
                }
                sources.Add(CreateSource(media, video, audio, rules.AudioOnly));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it ends the whole run instead of being counted
                // as an unavailable item.
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or InvalidOperationException or OnlineDownloadException or ArgumentException)
            {
                // The item is skipped and the loop carries on with the next URL.
                unavailable++;
            }
            progress?.Report((index + 1, urls.Count));
        }
        // Throws only if every item failed, so a partly usable playlist still returns its sources.
        if (sources.Count == 0)
        {
            throw new InvalidDataException(LocalizationService.Current.Text(
                "The playlist contains no available items."));
        }
        // The total counts the listed URLs plus the items the listing already reported
        // unavailable.
        return new OnlineSourceBuildResult(sources.AsReadOnly(), unavailable, urls.Count + playlist.UnavailableItems);
    }

    /// <summary>
    /// The audio that goes with <paramref name="video"/>: the video's own track when it has one, otherwise the best
    /// separate audio format (preferring the given codec family and language); audio-only falls back to any format with audio.
    /// </summary>
    public static OnlineFormatInfo? SelectAudio(OnlineMediaInfo media, OnlineFormatInfo? video, bool audioOnly,
        string? preferredCodec = null, string? preferredLanguage = null)
    {
        ArgumentNullException.ThrowIfNull(media);
        // A combined format is its own audio, so no separate track is chosen.
        if (!audioOnly && video?.HasAudio == true) return video;
        var audio = media.Formats.Where(format => format.HasAudio && !format.HasVideo).ToArray();
        // Audio-only falls back to combined formats when there is no audio-only format.
        if (audioOnly && audio.Length == 0) audio = media.Formats.Where(format => format.HasAudio).ToArray();
        // Takes the last format that matches the preferences, or else the last format with audio.
        // It returns null when no format has audio.
        return audio.LastOrDefault(format =>
                (preferredCodec is null || CodecFamily(format.AudioCodec) == preferredCodec)
                && (preferredLanguage is null || format.Language == preferredLanguage))
            ?? audio.LastOrDefault();
    }

    /// <summary>
    /// For example, Height 1080, Fps 29.97, codec "avc1.64001f" and extension "mp4" give "1080p ·
    /// 29.97 fps · H.264 · MP4"; a missing height shows as "?".
    /// </summary>
    public static string DescribeVideo(OnlineFormatInfo format)
        => (format.Height is { } height ? height.ToString(CultureInfo.InvariantCulture) + "p" : "?")
            + (format.Fps is { } fps ? " · " + fps.ToString("0.##", CultureInfo.InvariantCulture) + " fps" : "")
            + " · " + CodecLabel(format.VideoCodec) + " · " + format.Extension.ToUpperInvariant();

    /// <summary>
    /// For example, "mp4a.40.2" at 129.5 kbps in "m4a" with language "en" gives "AAC · 129.5 kbps ·
    /// M4A · en".
    /// </summary>
    public static string DescribeAudio(OnlineFormatInfo format)
        => CodecLabel(format.AudioCodec)
            + (format.AudioBitrateKbps is { } bitrate ? " · " + bitrate.ToString("0.#", CultureInfo.InvariantCulture) + " kbps" : "")
            + " · " + format.Extension.ToUpperInvariant()
            + (string.IsNullOrWhiteSpace(format.Language) ? "" : " · " + format.Language);

    /// <summary>Groups only common codec variants; no vendor itag or exact profile knowledge is embedded.</summary>
    public static string CodecFamily(string codec)
    {
        codec = codec.Trim().ToLowerInvariant();
        // These two exact strings must be checked before the general "mp4a" prefix rule, which
        // would otherwise map them to "aac".
        if (codec is "mp4a.69" or "mp4a.6b") return "mp3";
        if (codec.StartsWith("avc", StringComparison.Ordinal) || codec is "h264" or "h.264")
            return "h264";
        if (codec.StartsWith("hev", StringComparison.Ordinal) || codec.StartsWith("hvc", StringComparison.Ordinal)
            || codec is "hevc" or "h265") return "hevc";
        if (codec.StartsWith("av01", StringComparison.Ordinal) || codec == "av1") return "av1";
        if (codec.StartsWith("vp09", StringComparison.Ordinal) || codec == "vp9") return "vp9";
        if (codec.StartsWith("mp4a", StringComparison.Ordinal) || codec == "aac") return "aac";
        // An unrecognised codec keeps only the part before its first dot, so "vp8.0" becomes "vp8"
        // and "opus" stays "opus".
        return codec.Split('.')[0];
    }

    public static string CodecLabel(string codec)
        => CodecFamily(codec) switch { "h264" => "H.264", "hevc" => "H.265",
            "aac" => "AAC", var family => family.ToUpperInvariant() };

    private static long? EstimateSize(OnlineFormatInfo? video, OnlineFormatInfo? audio)
    {
        // With no video the estimate is the audio size alone, and with neither format it is null.
        if (video is null) return audio?.FileSizeBytes;
        if (audio is null || video.FormatId == audio.FormatId) return video.FileSizeBytes;
        // Both sizes must be known and their sum must fit in a long; for example, 50,000,000 +
        // 3,000,000 gives 53,000,000, and an unknown size on either side gives null rather than a
        // partial figure.
        return video.FileSizeBytes is { } videoSize && audio.FileSizeBytes is { } audioSize
            && videoSize <= long.MaxValue - audioSize
            ? videoSize + audioSize
            : null;
    }
}
