using FreeVideoConverter.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace FreeVideoConverter.Services;

public sealed record OnlineDownloadProgress(
    double Percent,
    string Speed,
    string Eta,
    string Message);

/// <summary>Completed output paths and an optional warning.</summary>
public sealed record OnlineDownloadResult(
    IReadOnlyList<string> Files,
    string? Warning);

/// <summary>One downloadable format of an online video, in yt-dlp's order (worst to best).</summary>
public sealed record OnlineFormatInfo(
    string FormatId,
    string Extension,
    bool HasVideo,
    bool HasAudio,
    int? Width,
    int? Height,
    double? Fps,
    string VideoCodec,
    string AudioCodec,
    double? AudioBitrateKbps,
    long? FileSizeBytes,
    string? Language);

/// <summary>An online video and the formats it can be downloaded in.</summary>
public sealed record OnlineMediaInfo(
    string Id,
    string Title,
    string Url,
    string? ThumbnailUrl,
    double? DurationSeconds,
    IReadOnlyList<OnlineFormatInfo> Formats);
