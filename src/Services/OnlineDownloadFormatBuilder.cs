/*
 * Turns download options into yt-dlp command-line arguments, chiefly a --format selector
 * expression, after checking that the chosen options fit together. Build cleans format IDs with
 * CleanId and turns codec choices into vcodec/acodec regex filters through CodecFilter and
 * NormalizeCodec. It adds height, fps and container filters, then joins fallback alternatives with
 * "/" so that yt-dlp tries them in order. Bad input throws ArgumentException or
 * ArgumentOutOfRangeException before any argument is returned. OnlineDownloadException keeps
 * yt-dlp's log text, exit code and log path next to its message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Raised when yt-dlp fails while preserving its diagnostic output.</summary>
public sealed class OnlineDownloadException : Exception
{
    public string DiagnosticLog { get; }
    public int? ExitCode { get; }
    public string DiagnosticLogPath { get; }

    public OnlineDownloadException(string message, string diagnosticLog, int? exitCode,
        string diagnosticLogPath, Exception? innerException = null) : base(message, innerException)
    {
        DiagnosticLog = diagnosticLog;
        ExitCode = exitCode;
        DiagnosticLogPath = diagnosticLogPath;
    }
}

/// <summary>
/// Stateless helper; every call works only from its arguments.
/// </summary>
internal static class OnlineDownloadFormatBuilder
{
    internal static IReadOnlyList<string> Build(OnlineDownloadOptions options, bool playlist)
    {
        ArgumentNullException.ThrowIfNull(options);
        string? videoId = CleanId(options.VideoFormatId);
        string? audioId = CleanId(options.AudioFormatId);
        if (playlist && (videoId is not null || audioId is not null)) throw new ArgumentException(
            "Specific format IDs cannot be used for playlists. Select a quality rule instead.");
        if (options.AudioOnly && videoId is not null) throw new ArgumentException(
            "An audio-only download cannot include a video format ID.");
        if (options.VideoOnly && (options.AudioOnly || audioId is not null)) throw new ArgumentException(
            "A video-only source cannot include an audio format.");
        if (options.VideoOnly && videoId is null) throw new ArgumentException(
            "Choose a specific video-only source format.");
        if (options.VideoFormatIncludesAudio && videoId is not null && audioId is not null)
            throw new ArgumentException(
                "The selected video format already includes audio. Do not select an additional audio format.");
        // The pattern test is false for null, so an unset height means no limit and only zero or
        // negative values are rejected.
        if (options.MaximumHeight is <= 0) throw new ArgumentOutOfRangeException(nameof(options.MaximumHeight));
        // Null is allowed, but zero, negative, NaN and infinite values are rejected, so no such
        // value reaches the filter text.
        if (options.MaximumFps is <= 0 || options.MaximumFps is not null &&
            !double.IsFinite(options.MaximumFps.Value)) throw new ArgumentOutOfRangeException(nameof(options.MaximumFps));
        string? container = options.Container?.Trim().ToLowerInvariant();
        // These words mean keeping the source container, so container becomes null and no merge or
        // remux arguments are added.
        if (container is "" or "auto" or "source" or "original") container = null;
        if (container is not null and not ("mp4" or "webm" or "mkv"))
            throw new ArgumentException("Choose an MP4, WebM, MKV or original container.");

        string audioFilter = CodecFilter(options.AudioCodec, video: false);
        if (options.AudioOnly)
        {
            // With no ID, best audio-only "ba" is tried first, then the best combined "b"; with
            // AudioCodec "opus" this gives "ba[acodec~='^(opus)']/b[acodec~='^(opus)']".
            string expression = audioId is not null ? audioId + audioFilter : $"ba{audioFilter}/b{audioFilter}";
            return ["--format", expression, "--extract-audio", "--audio-format", "best"];
        }

        string videoFilter = string.Empty;
        // Filters are chained in order; height 720 and fps 29.97 give "[height<=720][fps<=29.97]",
        // and the "0.########" format writes plain digits without trailing zeros.
        if (options.MaximumHeight is int height)
            videoFilter += "[height<=" + height.ToString(CultureInfo.InvariantCulture) + "]";
        if (options.MaximumFps is double fps)
            videoFilter += "[fps<=" + fps.ToString("0.########", CultureInfo.InvariantCulture) + "]";
        videoFilter += CodecFilter(options.VideoCodec, video: true);
        // WebM may only hold VP8/VP9/AV1 video and Opus/Vorbis audio, so conflicting codec choices
        // throw and all streams are limited to those families.
        if (container == "webm")
        {
            if (options.VideoCodec is not null && NormalizeCodec(options.VideoCodec) is "h264" or "hevc" or "mpeg4")
                throw new ArgumentException("The selected video codec cannot be copied into a WebM container.");
            if (options.AudioCodec is not null && NormalizeCodec(options.AudioCodec) is "aac" or "mp3" or "ac3" or
                "flac" or "alac") throw new ArgumentException(
                    "The selected audio codec cannot be copied into a WebM container.");
            videoFilter += "[vcodec~='^(vp8|vp9|vp09|av1|av01)']";
            audioFilter += "[acodec~='^(opus|vorbis)']";
        }
        else if (container == "mp4")
        {
            // MP4 limits streams to codecs it can carry; MKV adds no filter.
            videoFilter += "[vcodec~='^(avc1|h264|hev1|hvc1|hevc|h265|av1|av01|vp9|vp09|mpeg4|mp4v)']";
            audioFilter += "[acodec~='^(mp4a|aac|mp3|ac3|eac3|alac|opus)']";
        }

        string expressionText;
        // When the video format already has audio, the audio filter is applied to that same
        // format; otherwise a missing audio ID falls back to best audio "ba".
        if (videoId is not null)
            expressionText = options.VideoOnly
                ? videoId + videoFilter
                : options.VideoFormatIncludesAudio ? videoId + videoFilter + audioFilter
                    : videoId + videoFilter + "+" + (audioId ?? "ba") + audioFilter;
        else if (audioId is not null) expressionText = "bv" + videoFilter + "+" + audioId + audioFilter;
        else
        {
            // With an audio filter, "bv" asks for video-only streams so audio comes from the
            // filtered "ba", and the combined fallback "b" gets both filters; without one, "bv*"
            // also accepts video that already includes audio.
            if (audioFilter.Length > 0)
            {
                expressionText = "bv" + videoFilter + "+ba" + audioFilter + "/b" + videoFilter + audioFilter;
            }
            else expressionText = "bv*" + videoFilter + "+ba/b" + videoFilter;

            // Only the generic selector allows codec preference: explicitly selected formats keep their
            // stream pair.
            if (options.PreferCompatibleCodecs && options.VideoCodec is null && options.AudioCodec is null && container != "webm")
            {
                // The H.264/AAC pair is put in front and the generic expression stays as the last
                // fallback, e.g. with no filters:
                // "bv[vcodec~='^(avc1|h264)']+ba[acodec~='^(mp4a|aac)']/b[...][...]/bv*+ba/b".
                string compatibleVideo = videoFilter + "[vcodec~='^(avc1|h264)']";
                string compatibleAudio = audioFilter + "[acodec~='^(mp4a|aac)']";
                expressionText = "bv" + compatibleVideo + "+ba" + compatibleAudio + "/b" + compatibleVideo +
                    compatibleAudio + "/" + expressionText;
            }
        }

        List<string> arguments = ["--format", expressionText];
        // Both merge and remux are set, so the file ends in the chosen container whether yt-dlp
        // merges two streams or downloads one.
        if (container is not null)
            arguments.AddRange(["--merge-output-format", container, "--remux-video", container]);
        return arguments;
    }

    /// <summary>
    /// Returns null for blank input. Selector keywords are rejected so an ID cannot act as a
    /// generic selector, and the character rule keeps out "/", "+" and "[" that would add operators
    /// or filters to the expression.
    /// </summary>
    private static string? CleanId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        string lower = value.ToLowerInvariant();
        if (lower is "best" or "bestvideo" or "bestaudio" or "worst" or "worstvideo" or "worstaudio" or
            "all" or "mergeall" or "bv" or "ba" or "wv" or "wa" or "b" or "w")
            throw new ArgumentException("The selected format ID is invalid.");
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_.-]{1,100}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("The selected format ID is invalid.");
        return value;
    }

    /// <summary>
    /// Maps codec names and tags to one canonical name; "avc1.640028" gives "h264", and unknown
    /// values come back trimmed and lowercased. The MP3 tags are checked before the general "mp4a"
    /// prefix.
    /// </summary>
    private static string NormalizeCodec(string value)
    {
        value = value.Trim().ToLowerInvariant();
        if (value.StartsWith("avc1", StringComparison.Ordinal) || value is "avc" or "h264" or "h.264") return "h264";
        if (value.StartsWith("hev1", StringComparison.Ordinal) || value.StartsWith("hvc1", StringComparison.Ordinal) ||
            value is "h265" or "h.265" or "hevc") return "hevc";
        if (value.StartsWith("av01", StringComparison.Ordinal) || value is "av1") return "av1";
        if (value.StartsWith("vp09", StringComparison.Ordinal) || value is "vp9") return "vp9";
        // MP4A.69 and MP4A.6B denote MP3 audio, not AAC.
        if (value is "mp4a.69" or "mp4a.6b") return "mp3";
        if (value.StartsWith("mp4a", StringComparison.Ordinal) || value == "aac") return "aac";
        return value;
    }

    private static string CodecFilter(string? codec, bool video)
    {
        // Only the exact lowercase words "auto" and "source" are skipped; they yield no filter.
        if (string.IsNullOrWhiteSpace(codec) || codec is "auto" or "source") return string.Empty;
        string normalized = NormalizeCodec(codec);
        // The AAC pattern uses a lookahead to leave out the MP3 tags, so "mp4a.40.2" matches and
        // "mp4a.69" does not; codecs with no entry are matched literally through Regex.Escape.
        string pattern = normalized switch
        {
            "h264" => "avc1|h264",
            "hevc" => "hev1|hvc1|hevc|h265",
            "av1" => "av01|av1",
            "vp9" => "vp09|vp9",
            "aac" => @"mp4a(?!\.(?:69|6[bB])(?:\.|$))|aac",
            "mp3" => @"mp3|mp4a\.(?:69|6[bB])",
            _ => Regex.Escape(normalized)
        };
        // Checked on the normalized text, so a value such as "h 264" throws even though its
        // pattern has already been built.
        if (!Regex.IsMatch(normalized, "^[A-Za-z0-9_.-]{1,80}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("The selected codec is invalid.");
        // For "vp9" as video this gives "[vcodec~='^(vp09|vp9)']", a match anchored only at the
        // start of the codec string.
        return $"[{(video ? "vcodec" : "acodec")}~='^({pattern})']";
    }
}
