/*
 * Keeps a history of finished conversions in one JSON file, with limits on entry count, file size
 * and field contents. Create builds an entry from a conversion's items, settings and result.
 * Append loads the file, puts the new entry first, trims it to the limits and saves it. Load and
 * Save run the same validation, so a malformed file raises InvalidDataException instead of loading
 * in part. The entry type provides localized display strings, which Filter searches and ExportCsv
 * writes out alongside the raw fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Represents one completed or failed conversion.</summary>
public sealed class ConversionHistoryEntry
{
    /// <summary>
    /// ValidateEntry accepts only the 32-hex-digit "N" GUID form, so a replacement value must keep
    /// that shape.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset FinishedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Stored in UTC and shown in local time, using the short "g" pattern of the UI culture.
    /// </summary>
    public string FinishedText => FinishedUtc.ToLocalTime().ToString("g", LocalizationService.Current.Culture);
    public List<string> InputPaths { get; set; } = [];
    public string InputText => InputPaths.Count == 1
        ? Path.GetFileName(InputPaths[0])
        : LocalizationService.Current.Text("{0} joined files", InputPaths.Count);
    public string? OutputPath { get; set; }
    public string OutputText => string.IsNullOrWhiteSpace(OutputPath) ? "—" : Path.GetFileName(OutputPath);
    public string PresetId { get; set; } = "mp4-h264";
    public string PresetName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string StatusText => LocalizationService.Current.Text(Success ? "Completed" : "Failed");
    public string Summary => $"{FinishedText} · {InputText} · {PresetName} · {StatusText}";
    /// <summary>
    /// Checks the disk each time it is read, so the result can change after the entry is created.
    /// </summary>
    public bool CanOpenOutput => !string.IsNullOrWhiteSpace(OutputPath) && File.Exists(OutputPath);
    public bool IsJoin { get; set; }
    public bool IsRetry { get; set; }
    public int RetryCount { get; set; }
    public string? Error { get; set; }
    public string DiagnosticLog { get; set; } = string.Empty;
    public bool HasDiagnosticLog => !string.IsNullOrWhiteSpace(DiagnosticLog);
    public JobConversionOptions? JobOptions { get; set; }
    /// <summary>
    /// Retry is offered only for single-file, non-join entries whose source still exists.
    /// </summary>
    public bool CanRetry => !IsJoin && InputPaths.Count == 1 && File.Exists(InputPaths[0]);
}

/// <summary>Reads and writes the bounded local conversion-history file.</summary>
public sealed class ConversionHistoryService
{
    public const int MaximumEntries = 1000;
    /// <summary>
    /// 4 MiB (4,194,304 bytes). This cap applies both to the existing file before it is read and to
    /// each payload before it is written.
    /// </summary>
    public const long MaximumFileBytes = 4 * 1024 * 1024;
    /// <summary>
    /// 49,152 characters. Create keeps the tail of longer logs to stay within this limit.
    /// </summary>
    public const int MaximumLogCharacters = 48 * 1024;

    /// <summary>
    /// MaxDepth bounds nesting when reading a file that may have been edited outside the app.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        MaxDepth = 48
    };

    private readonly string _path;

    public ConversionHistoryService(string? storagePath = null)
    {
        _path = storagePath ?? AppDataPaths.UnderProduct("conversion-history.json");
    }

    public List<ConversionHistoryEntry> Load()
    {
        // A missing file means an empty history. An oversized file throws before it is opened.
        if (!File.Exists(_path)) return [];
        if (new FileInfo(_path).Length > MaximumFileBytes)
            throw new InvalidDataException("The conversion history exceeds the safe size limit.");
        try
        {
            using FileStream stream = File.OpenRead(_path);
            List<ConversionHistoryEntry> entries = JsonSerializer.Deserialize<List<ConversionHistoryEntry>>(stream, JsonOptions) ?? [];
            Validate(entries);
            // Returned newest first whatever the order in the file, which Append relies on to drop
            // the oldest entries.
            return entries.OrderByDescending(entry => entry.FinishedUtc).ToList();
        }
        catch (JsonException ex)
        {
            // Only JSON errors are wrapped. IO errors and validation failures pass through
            // unchanged.
            throw new InvalidDataException("The conversion history is damaged.", ex);
        }
    }

    public void Append(ConversionHistoryEntry entry)
    {
        // Validates before any file access. A damaged existing file makes Load throw, so Append
        // fails instead of overwriting it.
        ValidateEntry(entry);
        List<ConversionHistoryEntry> entries = Load();
        entries.Insert(0, entry);
        Save(TrimToSafePayload(entries));
    }

    /// <summary>
    /// Writes an empty JSON array rather than deleting the file.
    /// </summary>
    public void Clear() => Save([]);

    public void Save(IReadOnlyCollection<ConversionHistoryEntry> entries)
    {
        Validate(entries);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(entries, JsonOptions);
        if (payload.Length > MaximumFileBytes)
            throw new InvalidDataException("The conversion history exceeds the safe size limit.");
        // The payload goes to a ".tmp" sibling and is then moved over the target, so a failed
        // write leaves the previous file in place.
        string finalPath = Path.GetFullPath(_path);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        string temporaryPath = finalPath + ".tmp";
        File.WriteAllBytes(temporaryPath, payload);
        File.Move(temporaryPath, finalPath, overwrite: true);
    }

    public static ConversionHistoryEntry Create(
        IReadOnlyList<MediaItem> items, ConversionSettings settings, ConversionResult result, bool isRetry = false)
    {
        // Keeps the last 49,152 characters of a longer log. For example, a 60,000-character log
        // loses its first 10,848. The error text is cut to its first 2,048 characters, matching
        // ValidateEntry.
        string? log = result.DiagnosticLog;
        if (log is { Length: > MaximumLogCharacters })
            log = log[^MaximumLogCharacters..];
        return new()
        {
            InputPaths = items.Select(item => item.FilePath).ToList(),
            OutputPath = result.OutputPath,
            PresetId = settings.Preset.Id,
            PresetName = settings.Preset.Name,
            Success = result.Success,
            IsJoin = settings.JoinFiles,
            IsRetry = isRetry,
            RetryCount = result.Item.RetryCount,
            Error = Trim(result.Error, 2_048),
            DiagnosticLog = log ?? string.Empty,
            JobOptions = JobConversionOptions.From(settings)
        };
    }

    public static IReadOnlyList<ConversionHistoryEntry> Filter(
        IEnumerable<ConversionHistoryEntry> entries, string query, bool failedOnly)
    {
        // A null or blank query matches everything, leaving only the failed-only filter.
        query = query?.Trim() ?? string.Empty;
        // Matching is case-insensitive over display text. InputText is a file name or a count, so
        // directory paths are not searched.
        return entries.Where(entry =>
            (!failedOnly || !entry.Success) &&
            (query.Length == 0 ||
             entry.InputText.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
             entry.OutputText.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
             entry.PresetName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
             (entry.Error?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)))
            .OrderByDescending(entry => entry.FinishedUtc).ToList();
    }

    public static void ExportCsv(string path, IEnumerable<ConversionHistoryEntry> entries)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Finished,Status,Preset,Input,Output,Retry count,Error");
        // Status values are fixed English words, timestamps use the round-trip "O" format, and
        // multiple inputs are joined with " | ".
        foreach (ConversionHistoryEntry entry in entries)
            csv.AppendLine(string.Join(',',
                Csv(entry.FinishedUtc.ToString("O", CultureInfo.InvariantCulture)),
                Csv(entry.Success ? "Completed" : "Failed"), Csv(entry.PresetName),
                Csv(string.Join(" | ", entry.InputPaths)), Csv(entry.OutputPath ?? string.Empty),
                entry.RetryCount.ToString(CultureInfo.InvariantCulture), Csv(entry.Error ?? string.Empty)));
        string finalPath = Path.GetFullPath(path);
        string temporaryPath = finalPath + ".tmp";
        // The UTF-8 encoding is created with a byte-order mark, so the file starts with one. The
        // file is written through a temporary file, as in Save.
        File.WriteAllText(temporaryPath, csv.ToString(), new UTF8Encoding(true));
        File.Move(temporaryPath, finalPath, overwrite: true);
    }

    /// <summary>
    /// First caps the list at 1000 by cutting the tail. It then removes the last entry, serializing
    /// again after each removal, until the payload fits in 4 MiB or the list is empty.
    /// </summary>
    private static List<ConversionHistoryEntry> TrimToSafePayload(List<ConversionHistoryEntry> entries)
    {
        if (entries.Count > MaximumEntries)
            entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries);
        while (entries.Count > 0 && JsonSerializer.SerializeToUtf8Bytes(entries, JsonOptions).Length > MaximumFileBytes)
            entries.RemoveAt(entries.Count - 1);
        return entries;
    }

    private static void Validate(IReadOnlyCollection<ConversionHistoryEntry> entries)
    {
        if (entries.Count > MaximumEntries)
            throw new InvalidDataException($"At most {MaximumEntries} history entries are supported.");
        // Identifiers are compared case-insensitively, so two IDs that differ only in letter case
        // count as duplicates.
        var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ConversionHistoryEntry entry in entries)
        {
            ValidateEntry(entry);
            if (!identifiers.Add(entry.Id))
                throw new InvalidDataException("The conversion history contains a duplicate identifier.");
        }
    }

    private static void ValidateEntry(ConversionHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!Guid.TryParseExact(entry.Id, "N", out _))
            throw new InvalidDataException("A history identifier is invalid.");
        // Requires 1 to 1000 input paths, each non-blank, fully qualified and at most 32,767
        // characters.
        if (entry.InputPaths is null || entry.InputPaths.Count is < 1 or > MaximumEntries ||
            entry.InputPaths.Any(path => string.IsNullOrWhiteSpace(path) || path.Length > 32_767 ||
                                         !Path.IsPathFullyQualified(path)))
            throw new InvalidDataException("A history input path is invalid.");
        // A null or empty output path is allowed, as for failed conversions.
        if (entry.OutputPath is { Length: > 0 } output &&
            (output.Length > 32_767 || !Path.IsPathFullyQualified(output)))
            throw new InvalidDataException("A history output path is invalid.");
        // The preset ID must exist in PresetCatalog.All, and the stored name must be 1–256
        // characters.
        if (!PresetCatalog.All.Any(preset => preset.Id == entry.PresetId) ||
            entry.PresetName is not { Length: >= 1 and <= 256 })
            throw new InvalidDataException("A history preset is invalid.");
        if (entry.Error?.Length > 2_048 || entry.DiagnosticLog.Length > MaximumLogCharacters ||
            entry.RetryCount is < 0)
            throw new InvalidDataException("A history diagnostic value is invalid.");
        // Job options are optional, but when present their preset must also exist in the catalog.
        if (entry.JobOptions is { } jobOptions &&
            !PresetCatalog.All.Any(preset => preset.Id == jobOptions.PresetId))
            throw new InvalidDataException("A history job preset is invalid.");
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b is written as "a""b".
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Keeps the leading characters, unlike the log, which keeps its tail.
    /// </summary>
    private static string? Trim(string? value, int maximum) =>
        value is not null && value.Length > maximum ? value[..maximum] : value;
}
