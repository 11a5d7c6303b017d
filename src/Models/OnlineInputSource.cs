/*
 * Models an online media item queued for conversion: its address, probed metadata and the format
 * choices used to fetch it. SourceIdentity hashes a canonical address together with the JSON form
 * of DownloadOptions, so the same video with identical options gives the same key and any option
 * change gives another. CanonicalizeUrl passes the address through NormalizeUrl, rejects unusable
 * addresses, collapses YouTube link forms to one watch address and refuses YouTube playlists.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVideoConverter.Models;

public sealed record OnlineDownloadOptions
{
    public bool AudioOnly { get; init; }
    public bool VideoOnly { get; init; }
    public int? MaximumHeight { get; init; }
    public double? MaximumFps { get; init; }
    public string? VideoCodec { get; init; }
    public string? AudioCodec { get; init; }
    public string? Container { get; init; }

    public string? VideoFormatId { get; init; }
    public string? AudioFormatId { get; init; }

    public bool VideoFormatIncludesAudio { get; init; }

    public bool PreferCompatibleCodecs { get; init; }
}

public sealed record OnlineInputSource
{
    public required string Url { get; init; }
    public required string Title { get; init; }
    public string MediaId { get; init; } = string.Empty;
    public string InputFormatDescription { get; init; } = string.Empty;
    public OnlineDownloadOptions DownloadOptions { get; init; } = new();
    public string? ThumbnailUrl { get; init; }
    public double? DurationSeconds { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public double? Fps { get; init; }
    public bool HasVideo { get; init; }
    public bool HasAudio { get; init; }
    /// <summary>
    /// Codec fields default to the text "none", not null, unless set at init.
    /// </summary>
    public string? VideoCodec { get; init; } = "none";
    public string? AudioCodec { get; init; } = "none";
    public long? EstimatedFileSizeBytes { get; init; }

    /// <summary>
    /// Derived on every read and kept out of JSON output.
    /// </summary>
    [JsonIgnore]
    public string SourceIdentity
    {
        get
        {
            // Every DownloadOptions property is part of the serialized payload, so changing any
            // one of them changes the hash.
            var payload = CanonicalizeUrl(Url) + "\n" +
                JsonSerializer.Serialize(DownloadOptions);
            // Result is "online:" followed by 64 lowercase hex characters from the 32-byte SHA-256
            // digest.
            return "online:" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }
    }

    internal static string CanonicalizeUrl(string url)
    {
        url = Services.OnlineMediaService.NormalizeUrl(url);
        // Throws when the address is not absolute, is not http or https, or carries user info.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException(
                "The online source address is invalid.");

        // Host checks are case-insensitive and use the IDN form, covering youtube.com, any
        // subdomain of it and youtu.be.
        if (uri.IdnHost.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
            uri.IdnHost.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase) ||
            uri.IdnHost.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            // The "v" value must be exactly 11 id characters bounded by "&" or the end, so
            // "?list=x&v=abcdefghijk" yields "abcdefghijk".
            var videoMatch = System.Text.RegularExpressions.Regex.Match(
                uri.Query, @"(?:^|[?&])v=([A-Za-z0-9_-]{11})(?:&|$)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // Without "v", youtu.be uses the trimmed path, such as "/abcdefghijk"; other hosts try
            // /shorts/, /live/ or /embed/, and a failed match gives an empty string.
            var videoId = videoMatch.Success
                ? videoMatch.Groups[1].Value
                : uri.IdnHost.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
                    ? uri.AbsolutePath.Trim('/')
                    : System.Text.RegularExpressions.Regex.Match(
                        uri.AbsolutePath, @"^/(?:shorts|live|embed)/([A-Za-z0-9_-]{11})/?$",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant
                    ).Groups[1].Value;
            // A valid id wins even when "list=" is present, so a video opened from a playlist
            // stays one item.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    videoId, @"^[A-Za-z0-9_-]{11}$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                return $"https://www.youtube.com/watch?v={videoId}";

            if (uri.AbsolutePath.Equals("/playlist", StringComparison.OrdinalIgnoreCase) ||
                System.Text.RegularExpressions.Regex.IsMatch(
                    uri.Query, @"(?:^|[?&])list=",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                throw new InvalidDataException(
                    "An online queue item must reference one video, not a playlist.");
        }

        // Non-YouTube addresses keep their path and query and lose only the fragment.
        var canonical = new UriBuilder(uri) { Fragment = string.Empty };
        return canonical.Uri.AbsoluteUri;
    }
}
