/*
 * Turns disc titles picked from a DVD or Blu-ray source into local files and queue items. For each
 * title, PrepareAsync creates a folder with a random name under the work root. It either copies
 * DVD byte extents into one .vob or has ffmpeg concat-remux the Blu-ray clips into an .m2ts, then
 * probes the file and records the item in _prepared. The adapter owns these folders: ReleaseAsync
 * deletes one, DisposeAsync deletes all still recorded, and CreateMediaItemsAsync releases its
 * finished items if the batch fails. Each title's progress fills an equal share of the batch.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Prepares picked disc titles as local files and turns them into queue items it owns until release.</summary>
public sealed class DiscTitleMediaItemAdapter : IAsyncDisposable
{
    private readonly FfmpegLocator _ffmpeg;
    private readonly MediaProbeService _probe;
    private readonly string _workRoot;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by reference identity so distinct items that compare equal are tracked separately;
    /// accessed only under _gate.
    /// </summary>
    private readonly Dictionary<MediaItem, DiscTitlePreparationInfo> _prepared = new(ReferenceEqualityComparer.Instance);

    public DiscTitleMediaItemAdapter(FfmpegLocator ffmpeg, string? workRoot)
    {
        _ffmpeg = ffmpeg;
        _probe = new MediaProbeService(ffmpeg);
        _workRoot = Path.GetFullPath(workRoot ?? AppDataPaths.UnderProduct("Staging", "DiscTitles"));
    }

    /// <summary>
    /// Titles are prepared one after another. On any failure or cancellation, the items already
    /// finished are released before the exception is rethrown, and the failing title's folder is
    /// removed by PrepareAsync itself.
    /// </summary>
    public async Task<IReadOnlyList<MediaItem>> CreateMediaItemsAsync(
        IReadOnlyList<DiscSourceQueueItem> items,
        IProgress<DiscTitlePreparationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        var result = new List<MediaItem>(items.Count);
        try
        {
            for (int index = 0; index < items.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(await PrepareAsync(items[index], index + 1, items.Count, progress, cancellationToken).ConfigureAwait(false));
            }
            return result;
        }
        catch
        {
            foreach (var item in result) await ReleaseAsync(item).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns false for items this adapter did not create or has already released.
    /// </summary>
    public bool TryGetPreparationInfo(MediaItem item, out DiscTitlePreparationInfo? info)
    {
        lock (_gate) return _prepared.TryGetValue(item, out info);
    }

    /// <summary>Deletes the prepared file of a disc title; other items are left alone.</summary>
    public Task ReleaseAsync(MediaItem item)
    {
        DiscTitlePreparationInfo? info;
        lock (_gate)
        {
            // Removing the record under the lock makes a second release of the same item a no-op,
            // and the deletion runs outside the lock.
            if (!_prepared.Remove(item, out info)) return Task.CompletedTask;
        }
        DeleteDirectory(Path.GetDirectoryName(info.PreparedPath));
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        DiscTitlePreparationInfo[] all;
        lock (_gate)
        {
            // The records are copied and cleared under the lock, so folders are deleted outside it
            // and each is deleted only once.
            all = _prepared.Values.ToArray();
            _prepared.Clear();
        }
        foreach (var info in all) DeleteDirectory(Path.GetDirectoryName(info.PreparedPath));
        return ValueTask.CompletedTask;
    }

    private async Task<MediaItem> PrepareAsync(DiscSourceQueueItem source, int number, int count, IProgress<DiscTitlePreparationProgress>? progress, CancellationToken token)
    {
        var directory = Path.Combine(_workRoot, Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(directory);
        var baseName = SanitizeFileName(source.DisplayName, "Disc title");
        try
        {
            string path;
            int extents = source.Segments.Sum(segment => segment.Extents.Count);
            // Maps this title's 0–100 into its share of the batch; for title 2 of 4 at 50%, this
            // gives (100 + 50) / 4 = 37.5.
            void Report(double percent, string stage, string file) =>
                progress?.Report(new DiscTitlePreparationProgress(((number - 1) * 100.0 + Math.Clamp(percent, 0, 100)) / count, number, count, stage, file));
            if (source.Kind == DiscSourceKind.DvdVideo)
            {
                path = Path.Combine(directory, baseName + ".vob");
                await CopyDvdExtentsAsync(source, path, Report, token).ConfigureAwait(false);
            }
            else
            {
                path = Path.Combine(directory, baseName + ".m2ts");
                await RemuxBluRaySegmentsAsync(source, directory, path, Report, token).ConfigureAwait(false);
            }
            // Copying reports up to 90, the probe 95, and completion 100.
            Report(95, "Reading source media…", path);
            var item = await _probe.ProbeAsync(path, token).ConfigureAwait(false);
            item.Title = source.DisplayName;
            // The item is recorded only after probing succeeds, so a failed title leaves no record
            // and its folder is removed by the catch.
            lock (_gate) _prepared[item] = new DiscTitlePreparationInfo(source, path, source.Segments.Count, extents);
            Report(100, "Disc title ready", path);
            return item;
        }
        catch
        {
            DeleteDirectory(directory);
            throw;
        }
    }

    /// <summary>
    /// Concatenates every extent of every segment, in order, into one file; CreateNew makes it fail
    /// if the file already exists. Each extent contributes ByteLength bytes starting at ByteOffset,
    /// and a source that ends early throws. The total is at least 1, so an empty title cannot cause
    /// a division by zero.
    /// </summary>
    private static async Task CopyDvdExtentsAsync(DiscSourceQueueItem source, string path, Action<double, string, string> report, CancellationToken token)
    {
        var extents = source.Segments.SelectMany(segment => segment.Extents).ToArray();
        long total = Math.Max(1, extents.Sum(extent => extent.ByteLength));
        long copied = 0;
        var buffer = new byte[1024 * 1024];
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.Asynchronous);
        foreach (var extent in extents)
        {
            await using var input = new FileStream(extent.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.Asynchronous | FileOptions.SequentialScan);
            input.Seek(extent.ByteOffset, SeekOrigin.Begin);
            long remaining = extent.ByteLength;
            while (remaining > 0)
            {
                int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException(LocalizationService.Current.Text("A DVD title file ended before its recorded length."));
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                remaining -= read;
                copied += read;
                report(copied * 90.0 / total, "Copying DVD title", extent.FilePath);
            }
        }
    }

    /// <summary>
    /// Writes an ffmpeg concat list in which every extent of a segment repeats that segment's
    /// inpoint and outpoint, and escapes single quotes as '\''. It then stream-copies video plus
    /// any audio and subtitles into MPEG-TS, reading progress lines from standard output.
    /// out_time_us=30000000 on a 120 s title reports 30 / 120 × 90 = 22.5.
    /// </summary>
    private async Task RemuxBluRaySegmentsAsync(DiscSourceQueueItem source, string directory, string path, Action<double, string, string> report, CancellationToken token)
    {
        var list = new StringBuilder();
        foreach (var segment in source.Segments)
        {
            foreach (var extent in segment.Extents)
            {
                list.Append("file '").Append(extent.FilePath.Replace("'", "'\\''")).Append("'\n");
                list.Append("inpoint ").Append(segment.InPoint.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture)).Append('\n');
                list.Append("outpoint ").Append(segment.OutPoint.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture)).Append('\n');
            }
        }
        var listPath = Path.Combine(directory, "segments.txt");
        await File.WriteAllTextAsync(listPath, list.ToString(), new UTF8Encoding(false), token).ConfigureAwait(false);

        var startInfo = new ProcessStartInfo(_ffmpeg.FfmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // "-safe 0" lets the list hold absolute paths, and the "?" maps make audio and subtitle
        // streams optional.
        foreach (var argument in new[] { "-nostdin", "-hide_banner", "-v", "error", "-f", "concat", "-safe", "0", "-i", listPath,
                     "-map", "0:v", "-map", "0:a?", "-map", "0:s?", "-c", "copy", "-f", "mpegts", "-progress", "pipe:1", "-nostats", path })
            startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        if (!process.Start()) throw new InvalidOperationException(LocalizationService.Current.Text("The media engine could not be initialized. Reinstall the application and try again."));
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
        // Standard error is drained concurrently so the process cannot block on a full pipe while
        // progress is read.
        var errorTask = process.StandardError.ReadToEndAsync();
        var totalSeconds = Math.Max(0.001, source.Duration.TotalSeconds);
        var clip = source.Segments.FirstOrDefault()?.Extents.FirstOrDefault()?.FilePath ?? path;
        while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                long.TryParse(line.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds))
                report(microseconds / 1_000_000.0 / totalSeconds * 90.0, "Copying Blu-ray title", clip);
        }
        // The wait ignores the token because standard output has already ended; cancellation is
        // checked right after, so a killed run throws OperationCanceledException instead of the
        // failure message.
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        File.Delete(listPath);
        // A zero exit code alone is not enough; the output file must also exist, and ffmpeg's
        // trimmed error text goes into the message.
        if (process.ExitCode != 0 || !File.Exists(path))
            throw new InvalidDataException(LocalizationService.Current.Text("The Blu-ray title could not be prepared: {0}", error.Trim()));
    }

    /// <summary>
    /// Null or missing folders are ignored, and deletion errors are swallowed.
    /// </summary>
    private static void DeleteDirectory(string? directory)
    {
        try
        {
            if (directory is not null && Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch
        {
            // A prepared file that is still in use stays behind in the staging folder.
        }
    }

    /// <summary>
    /// Replaces characters the platform forbids with underscores, trims spaces and trailing dots,
    /// caps the name at 64 characters, and falls back when nothing remains.
    /// </summary>
    private static string SanitizeFileName(string? value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((string.IsNullOrWhiteSpace(value) ? fallback : value.Trim())
            .Select(character => invalid.Contains(character) ? '_' : character)
            .ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe[..Math.Min(64, safe.Length)];
    }
}
