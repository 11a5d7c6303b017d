/*
 * Runs ffprobe and ffmpeg to list a file's audio and subtitle streams and to write out streams,
 * single frames or frame sequences. Each public operation first checks that both tools exist. The
 * staging name sits beside the target, starts with a dot and carries a fresh GUID, so two runs for
 * the same target get different staging names. Progress is raised through ProgressChanged. A
 * stream batch also raises BatchItemStarting before each request, and it stops at the first
 * failure or cancellation, reporting the paths already finished in the exception.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Writes a source's audio and subtitle streams, single frames and image sequences to files. Output goes to a
/// staging name first and is then moved to its final name, so an existing file is never overwritten and a
/// cancelled or failed run leaves nothing behind.
/// </summary>
public sealed class MediaExtractionService
{
    private readonly FfmpegLocator _locator;

    public MediaExtractionService(FfmpegLocator locator)
    {
        _locator = locator;
    }

    public event EventHandler<MediaExtractionProgress>? ProgressChanged;

    public event EventHandler<MediaExtractionBatchItemStarting>? BatchItemStarting;

    public async Task<IReadOnlyList<ExtractableStream>> ProbeExtractableStreamsAsync(string path, CancellationToken cancellationToken)
    {
        _locator.EnsureAvailable();
        var json = new StringBuilder();
        // ffprobe's JSON arrives line by line into the builder and is parsed only after the
        // process has finished.
        await MediaEngineProcess.RunAsync(_locator.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_streams", Path.GetFullPath(path)],
            line => json.AppendLine(line), cancellationToken);

        var streams = new List<ExtractableStream>();
        using var document = JsonDocument.Parse(json.ToString());
        // A reply without a streams array yields an empty list.
        if (!document.RootElement.TryGetProperty("streams", out var items)) return streams;
        foreach (var item in items.EnumerateArray())
        {
            ExtractableStreamKind kind;
            switch (ReadString(item, "codec_type"))
            {
                case "audio": kind = ExtractableStreamKind.Audio; break;
                case "subtitle": kind = ExtractableStreamKind.Subtitle; break;
                // Any other codec_type, or a missing one, is skipped.
                default: continue;
            }
            // tags or disposition may be absent; the default JsonElement then has kind Undefined,
            // which ReadString and ReadFlag treat as missing.
            item.TryGetProperty("tags", out var tags);
            item.TryGetProperty("disposition", out var disposition);
            // TypeIndex counts the earlier streams of the same kind. Example: audio at indices 1
            // and 3 with a subtitle at 2 gives TypeIndex 0 and 1 for the audio and 0 for the
            // subtitle, while StreamIndex keeps 1, 3 and 2.
            streams.Add(new ExtractableStream
            {
                Kind = kind,
                TypeIndex = streams.Count(stream => stream.Kind == kind),
                StreamIndex = item.GetProperty("index").GetInt32(),
                Codec = ReadString(item, "codec_name") ?? "unknown",
                Language = ReadString(tags, "language") ?? "und",
                Title = ReadString(tags, "title") ?? string.Empty,
                IsDefault = ReadFlag(disposition, "default"),
                IsForced = ReadFlag(disposition, "forced")
            });
        }
        return streams;
    }

    /// <summary>The file extension (with its dot) of a container that holds the stream's codec as it is.</summary>
    public static string SuggestExtension(ExtractableStream stream)
    {
        // Codec names are compared in lower case. Unknown subtitle codecs fall back to a Matroska
        // subtitle file and unknown audio codecs to a Matroska audio file. mov_text maps to .srt
        // because ExtractStreamAsync converts it to SubRip.
        var codec = stream.Codec.ToLowerInvariant();
        if (stream.Kind == ExtractableStreamKind.Subtitle)
        {
            return codec switch
            {
                "subrip" or "mov_text" => ".srt",
                "ass" => ".ass",
                "webvtt" => ".vtt",
                "hdmv_pgs_subtitle" => ".sup",
                _ => ".mks"
            };
        }
        return codec switch
        {
            "aac" or "alac" => ".m4a",
            "mp3" => ".mp3",
            "mp2" => ".mp2",
            "ac3" => ".ac3",
            "eac3" => ".eac3",
            "dts" => ".dts",
            "truehd" => ".thd",
            "flac" => ".flac",
            "opus" => ".opus",
            "vorbis" => ".ogg",
            _ => ".mka"
        };
    }

    public async Task<MediaExtractionBatchResult> ExtractStreamsBatchAsync(IReadOnlyList<StreamExtractionRequest> requests, CancellationToken cancellationToken)
    {
        // An empty request list reports 100 at once and returns no paths.
        _locator.EnsureAvailable();
        var completed = new List<string>();
        for (var index = 0; index < requests.Count; index++)
        {
            var request = requests[index];
            BatchItemStarting?.Invoke(this, new MediaExtractionBatchItemStarting(index + 1, requests.Count, request));
            // Progress before each request is the share already done, so four requests report 0,
            // 25, 50 and 75, then 100 after the loop.
            Report(100.0 * index / requests.Count, "Extracting tracks", "Working");
            try
            {
                completed.Add(await ExtractStreamAsync(request, cancellationToken));
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is rethrown with the paths finished so far. In the failure case
                // below, index + 1 is the 1-based number of the request that failed.
                throw new MediaExtractionBatchCanceledException(completed, cancellationToken, ex);
            }
            catch (Exception ex)
            {
                throw new MediaExtractionBatchFailedException(index + 1, requests.Count, completed, ex);
            }
        }
        Report(100, "Extracting tracks", "Completed");
        return new MediaExtractionBatchResult(completed);
    }

    public async Task<MediaExtractionResult> ExtractFrameAsync(FrameExtractionRequest request, CancellationToken cancellationToken)
    {
        _locator.EnsureAvailable();
        // The output path is made absolute so that StagingPath can place the staging file in the
        // same folder.
        var output = Path.GetFullPath(request.OutputPath);
        var staging = StagingPath(output);
        Report(0, "Extracting frame", "Working");
        try
        {
            // -ss before -i seeks the input, and -frames:v 1 stops after a single frame.
            var arguments = new List<string> { "-hide_banner", "-nostdin", "-v", "error", "-ss", Seconds(request.Position), "-i", request.InputPath, "-map", "0:v:0", "-frames:v", "1" };
            if (request.MaximumWidth is { } width) arguments.AddRange(["-vf", ScaleFilter(width)]);
            arguments.AddRange(["-q:v", request.Quality.ToString(CultureInfo.InvariantCulture), "-y", staging]);
            var log = await MediaEngineProcess.RunAsync(_locator.FfmpegPath, arguments, null, cancellationToken);
            // ffmpeg can exit without an error yet write no frame, so the file's existence is
            // checked before the move.
            if (!File.Exists(staging)) throw new InvalidDataException("The media engine did not create the requested frame.");
            // overwrite: false makes the move throw if a file appeared at the target in the
            // meantime; the finally block then deletes the staging file.
            File.Move(staging, output, overwrite: false);
            Report(100, "Extracting frame", "Completed");
            return new MediaExtractionResult([output], request.Position, request.Position, TimeSpan.Zero, log);
        }
        finally
        {
            TryDelete(staging);
        }
    }

    public async Task<MediaExtractionResult> ExtractImageSequenceAsync(ImageSequenceExtractionRequest request, CancellationToken cancellationToken)
    {
        _locator.EnsureAvailable();
        var output = Path.GetFullPath(request.OutputDirectory);
        // The folder must not exist yet, because the whole staging folder is renamed to it.
        if (Directory.Exists(output) || File.Exists(output)) throw new IOException("The image-sequence folder already exists.");
        var staging = StagingPath(output);
        var duration = request.End - request.Start;
        // The expected frame count is the range divided by the interval, rounded up. Example: 10 s
        // at a 3 s interval gives ceil(3.33) = 4 frames, taken at 0, 3, 6 and 9 s.
        var expected = (int)Math.Ceiling(duration.TotalSeconds / request.Interval.TotalSeconds);
        // The extension is accepted with or without its dot.
        var extension = request.Extension.StartsWith('.') ? request.Extension : "." + request.Extension;
        Report(0, "Extracting image sequence", "Working");
        try
        {
            Directory.CreateDirectory(staging);
            // One frame at each multiple of the interval: the first frame at or after it.
            var filter = $"select='gte(t,selected_n*{Seconds(request.Interval)})'";
            if (request.MaximumWidth is { } width) filter += "," + ScaleFilter(width);
            // -fps_mode vfr writes only the selected frames instead of duplicating frames to fill
            // a constant rate, and -frames:v stops at the expected count.
            var log = await MediaEngineProcess.RunAsync(_locator.FfmpegPath,
                [
                    "-hide_banner", "-nostdin", "-v", "error", "-ss", Seconds(request.Start), "-t", Seconds(duration),
                    "-i", request.InputPath, "-map", "0:v:0", "-vf", filter, "-fps_mode", "vfr",
                    "-frames:v", expected.ToString(CultureInfo.InvariantCulture),
                    "-q:v", request.Quality.ToString(CultureInfo.InvariantCulture),
                    "-progress", "pipe:1", "-nostats", Path.Combine(staging, "frame-%06d" + extension)
                ],
                line =>
                {
                    // Progress comes from the frame= lines of -progress and is capped at 99, so
                    // 100 is reported only after the files are counted and moved. Example: 2 of 4
                    // frames gives 50.
                    if (line.StartsWith("frame=", StringComparison.Ordinal) && int.TryParse(line[6..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var frames))
                        Report(Math.Min(99, 100.0 * frames / expected), "Extracting image sequence", "Working");
                },
                cancellationToken);

            var created = Directory.GetFiles(staging, "frame-*" + extension).Length;
            // Any count other than the expected one fails the run, and the finally block then
            // removes the staging folder.
            if (created != expected) throw new InvalidDataException($"The media engine created {created} frames; {expected} were expected.");
            // Directory.Move throws if the target appeared in the meantime, again leaving cleanup
            // to the finally block.
            Directory.Move(staging, output);
            // File names use six-digit zero-padded counters, so ordinal order is also frame order.
            var paths = Directory.GetFiles(output, "frame-*" + extension).Order(StringComparer.Ordinal).ToArray();
            Report(100, "Extracting image sequence", $"Completed · {paths.Length} frames");
            return new MediaExtractionResult(paths, request.Start, request.End, request.Interval, log);
        }
        finally
        {
            // Errors during cleanup are swallowed, so they cannot replace the exception or result
            // of the run.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch { }
        }
    }

    private async Task<string> ExtractStreamAsync(StreamExtractionRequest request, CancellationToken cancellationToken)
    {
        var output = Path.GetFullPath(request.OutputPath);
        // The target is checked before ffmpeg runs, and the move below also refuses to overwrite
        // an existing file.
        if (File.Exists(output)) throw new IOException("The output file already exists.");
        var staging = StagingPath(output);
        try
        {
            // -map 0:N selects the stream by its file-wide index from the probe, not its per-type
            // index. For mov_text, CopyStream is ignored and the text is converted.
            var arguments = new List<string> { "-hide_banner", "-nostdin", "-v", "error", "-i", request.InputPath, "-map", "0:" + request.Stream.StreamIndex.ToString(CultureInfo.InvariantCulture) };
            // MP4 text subtitles fit no subtitle file as they are, so they are written as SubRip.
            if (request.Stream.Codec == "mov_text") arguments.AddRange(["-c:s", "srt"]);
            else if (request.CopyStream) arguments.AddRange(["-c", "copy"]);
            // A .mks output, which SuggestExtension also uses as its subtitle fallback, is forced
            // to the Matroska muxer.
            if (Path.GetExtension(output).Equals(".mks", StringComparison.OrdinalIgnoreCase)) arguments.AddRange(["-f", "matroska"]);
            arguments.Add(staging);
            await MediaEngineProcess.RunAsync(_locator.FfmpegPath, arguments, null, cancellationToken);
            File.Move(staging, output, overwrite: false);
            return output;
        }
        finally
        {
            TryDelete(staging);
        }
    }

    private void Report(double percent, string operation, string detail) =>
        ProgressChanged?.Invoke(this, new MediaExtractionProgress(percent, operation, detail));

    /// <summary>
    /// Example: talk.srt stages as .talk.&lt;32 hex digits&gt;.partial.srt in the same folder. The
    /// extension is kept, so ffmpeg still chooses the format from it, and the final move stays
    /// within one folder.
    /// </summary>
    private static string StagingPath(string output) =>
        Path.Combine(Path.GetDirectoryName(output)!, $".{Path.GetFileNameWithoutExtension(output)}.{Guid.NewGuid():N}.partial{Path.GetExtension(output)}");

    /// <summary>
    /// Invariant culture with up to six decimals. Example: 1.5 s gives "1.5" and 2 s gives "2".
    /// </summary>
    private static string Seconds(TimeSpan value) => value.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// min(iw, maximum) only shrinks a frame and never enlarges it; -2 derives the height from the
    /// aspect ratio and rounds it to an even number.
    /// </summary>
    private static string ScaleFilter(int maximumWidth) => $"scale='min(iw,{maximumWidth})':-2";

    /// <summary>
    /// Returns null for a non-object element, a missing property or a value that is not a JSON
    /// string.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only a numeric, non-zero value counts as set; a missing property or any other kind of value
    /// reads as false.
    /// </summary>
    private static bool ReadFlag(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.GetInt32() != 0;

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
