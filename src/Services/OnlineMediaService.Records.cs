using FreeVideoConverter.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.IO;
using System.Text.Json;

namespace FreeVideoConverter.Services;

public sealed partial class OnlineMediaService
{
    /// <summary>Reads the cleanup journal; a journal that is too large or invalid is set aside and read as empty.</summary>
    private static List<OnlineCleanupJournalEntry> ReadJournalUnsafe()
    {
        if (!File.Exists(CleanupJournalPath)) return [];
        List<OnlineCleanupJournalEntry>? entries = null;
        try
        {
            if (new FileInfo(CleanupJournalPath).Length <= MaximumJournalBytes)
                entries = JsonSerializer.Deserialize<List<OnlineCleanupJournalEntry>>(
                    File.ReadAllBytes(CleanupJournalPath), CleanupJson);
        }
        catch (JsonException)
        {
        }
        if (entries is null || entries.Count > MaximumJournalEntries ||
            entries.Any(entry => entry is null || !IsValidJobId(entry.JobId) || !IsValidNonce(entry.Nonce)))
        {
            QuarantineRejectedJournalUnsafe();
            return [];
        }
        return entries;
    }
}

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
