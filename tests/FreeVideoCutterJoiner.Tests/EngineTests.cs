/*
 * Runs end-to-end checks of the probe and conversion services against real ffmpeg and ffprobe
 * processes. TestMedia makes a uniquely named temp folder, generates synthetic clips from ffmpeg's
 * lavfi testsrc and sine sources, and offers Run, Probe and Codecs so tests can inspect what the
 * services wrote; disposing it deletes the folder. Each test creates its own TestMedia, so tests
 * share no files. Settings looks up a built-in preset by id with hardware acceleration off, which
 * matches the HardwareCapabilities.None passed to every conversion call.
 */
using System.Diagnostics;
using System.Text.Json;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>Short, tiny clips made by ffmpeg at test time, in a folder deleted on dispose.</summary>
internal sealed class TestMedia : IDisposable
{
    /// <summary>
    /// Root is created at once so Clip can write into it. Output is only a path: tests that need it
    /// before a conversion runs create it themselves.
    /// </summary>
    public TestMedia()
    {
        Directory.CreateDirectory(Root);
    }

    /// <summary>
    /// The "N" Guid format gives 32 hex digits with no hyphens, so concurrent runs never share a
    /// folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "fvc-tests-" + Guid.NewGuid().ToString("N"));

    public string Output => Path.Combine(Root, "out");

    /// <summary>A clip of testsrc video and a sine tone, encoded with <paramref name="codecArguments"/>.</summary>
    public string Clip(string name, double seconds = 2, string size = "160x120", int rate = 25, params string[] codecArguments)
    {
        string path = Path.Combine(Root, name);
        // Both lavfi inputs are bounded by the same duration. Invariant formatting keeps 2.5 as
        // "2.5" under cultures that use a decimal comma, which ffmpeg would otherwise misread.
        var arguments = new List<string>
        {
            "-f", "lavfi", "-i", FormattableString.Invariant($"testsrc=s={size}:r={rate}:d={seconds}"),
            "-f", "lavfi", "-i", FormattableString.Invariant($"sine=frequency=440:duration={seconds}")
        };
        // An empty codecArguments, including an explicit [] as the probe test passes, selects the
        // default of H.264 ultrafast with yuv420p plus AAC.
        arguments.AddRange(codecArguments.Length > 0 ? codecArguments : ["-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac"]);
        arguments.Add(path);
        Run("ffmpeg", arguments);
        return path;
    }

    /// <summary>
    /// Returns stdout and fails the calling test, showing stderr, when the exit code is non-zero.
    /// </summary>
    public static string Run(string program, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The Where predicate is constant, so either all five quiet and overwrite flags are
        // prepended (ffmpeg) or none are (ffprobe). The -y flag lets ffmpeg overwrite files, and
        // -nostdin stops it waiting on console input.
        foreach (string argument in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-y" }.Where(_ => program == "ffmpeg").Concat(arguments))
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        // stderr is drained asynchronously while stdout is read to the end. Reading the two pipes
        // one after the other could block if the unread pipe filled up.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} failed: {error.Result}");
        return output;
    }

    /// <summary>ffprobe's streams and format of a file.</summary>
    public static JsonElement Probe(string path) => JsonDocument.Parse(Run("ffprobe",
        ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", path])).RootElement;

    /// <summary>
    /// Keeps streams whose codec_type matches, such as "video" or "subtitle", and returns their
    /// codec names in ffprobe's stream order.
    /// </summary>
    public static string[] Codecs(string path, string type) => Probe(path).GetProperty("streams").EnumerateArray()
        .Where(stream => stream.GetProperty("codec_type").GetString() == type)
        .Select(stream => stream.GetProperty("codec_name").GetString()!).ToArray();

    public void Dispose()
    {
        // Deletion errors, for example from a file still held open, are swallowed so that dispose
        // never throws out of a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

public sealed class EngineTests
{
    /// <summary>
    /// First throws if no preset has this id, which fails the test early.
    /// </summary>
    private static ConversionSettings Settings(string presetId, string outputDirectory) => new()
    {
        Preset = PresetCatalog.All.First(preset => preset.Id == presetId),
        OutputDirectory = outputDirectory,
        UseHardwareAcceleration = false
    };

    /// <summary>
    /// Builds an MKV with one 10-bit ffv1 video tagged bt2020/PQ, two audio tracks (the source's
    /// 440 Hz AAC and an 880 Hz tone), one forced SRT subtitle and two chapters. It then checks
    /// that ProbeAsync reports each of them.
    /// </summary>
    [Fact]
    public async Task ProbeAsync_ReadsStreamsTracksChaptersHdrTransferAndAThumbnail()
    {
        using var media = new TestMedia();
        string chapters = Path.Combine(media.Root, "chapters.txt");
        // With TIMEBASE 1/1000, START and END are milliseconds, so the chapters span 0–1 s and 1–2
        // s. That gives the second chapter's start of 1 s checked at the end.
        File.WriteAllLines(chapters, [";FFMETADATA1", "[CHAPTER]", "TIMEBASE=1/1000", "START=0", "END=1000", "title=Opening",
            "[CHAPTER]", "TIMEBASE=1/1000", "START=1000", "END=2000", "title=Ending"]);
        string subtitles = Path.Combine(media.Root, "subtitles.srt");
        File.WriteAllText(subtitles, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        string source = media.Clip("source.mkv", codecArguments: []);
        string path = Path.Combine(media.Root, "probe.mkv");
        // Input indices are 0 source, 1 tone, 2 subtitles, 3 chapters. Specifiers a:0 and a:1 in
        // the metadata and disposition options refer to output audio streams in -map order.
        TestMedia.Run("ffmpeg", ["-i", source, "-f", "lavfi", "-i", "sine=frequency=880:duration=2", "-i", subtitles, "-i", chapters,
            "-map", "0:v", "-map", "0:a", "-map", "1:a", "-map", "2:s", "-map_chapters", "3",
            "-c:v", "ffv1", "-pix_fmt", "yuv420p10le", "-color_primaries", "bt2020", "-color_trc", "smpte2084", "-colorspace", "bt2020nc",
            "-c:a", "aac", "-c:s", "srt",
            "-metadata:s:a:0", "language=eng", "-metadata:s:a:1", "language=deu", "-metadata:s:a:1", "title=Commentary",
            "-disposition:a:0", "default", "-disposition:a:1", "comment", "-metadata:s:s:0", "language=fra", "-disposition:s:0", "forced",
            path]);

        // ProbeAsync also extracts a thumbnail image. The test reads its codec and then deletes
        // it.
        MediaItem item = await new MediaProbeService(new FfmpegLocator()).ProbeAsync(path, CancellationToken.None);
        Assert.NotNull(item.ThumbnailPath);
        string[] thumbnail = TestMedia.Codecs(item.ThumbnailPath, "video");
        File.Delete(item.ThumbnailPath);

        Assert.Equal(["mjpeg"], thumbnail);
        Assert.Equal(Path.GetFullPath(path), item.SourceIdentity);
        // The range allows for container duration rounding around the 2 s clip.
        Assert.InRange(item.Duration.TotalSeconds, 1.9, 2.2);
        Assert.True(item.HasVideo && item.HasAudio);
        Assert.Equal((1, 160, 120, 25d, "ffv1", "yuv420p10le", "smpte2084"),
            (item.VideoTrackCount, item.Width, item.Height, item.FrameRate, item.VideoCodec, item.PixelFormat, item.HdrTransfer));
        Assert.Equal(["eng", "deu"], item.AudioTracks.Select(track => track.Language));
        Assert.Equal(2, item.AudioTrackCount);
        Assert.Equal((true, false, "aac"), (item.AudioTracks[0].IsDefault, item.AudioTracks[0].IsCommentary, item.AudioTracks[0].Codec));
        Assert.Equal(("Commentary", true), (item.AudioTracks[1].Title, item.AudioTracks[1].IsCommentary));
        // ffprobe names the SRT codec "subrip".
        Assert.Equal((1, "fra", true, "subrip"), (item.SubtitleTrackCount, item.SubtitleTracks[0].Language, item.SubtitleTracks[0].IsForced, item.SubtitleTracks[0].Codec));
        Assert.Equal(["Opening", "Ending"], item.Chapters.Select(chapter => chapter.Title));
        Assert.Equal(2, item.ChapterCount);
        // Precision 2 compares to two decimal places.
        Assert.Equal(1, item.Chapters[1].Start.TotalSeconds, 2);
    }

    /// <summary>
    /// A 3 s clip with kept segments 0–1 s and 2–3 s gives one MKV per segment, named
    /// "&lt;source&gt; - &lt;segment&gt;". The same item, joined with a 2 s clip, gives a single
    /// file of about 1 + 1 + 2 = 4 s.
    /// </summary>
    [Fact]
    public async Task ConvertBatchAsync_GivesOneOutputPerKeptSegment_AndConvertJoinedAsync_JoinsTheKeptSegments()
    {
        using var media = new TestMedia();
        var locator = new FfmpegLocator();
        MediaItem item = await new MediaProbeService(locator).ProbeMetadataOnlyAsync(media.Clip("clip.mp4", seconds: 3), CancellationToken.None);
        item.Segments.Add(new MediaSegment { Name = "First", Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(1) });
        item.Segments.Add(new MediaSegment { Name = "Second", Start = TimeSpan.FromSeconds(2), End = TimeSpan.FromSeconds(3) });

        IReadOnlyList<ConversionResult> results = await new ConversionService(locator)
            .ConvertBatchAsync([item], Settings("mkv-h264", media.Output), HardwareCapabilities.None, CancellationToken.None);

        Assert.All(results, result => Assert.True(result.Success, result.DiagnosticLog));
        Assert.Equal(["clip - First.mkv", "clip - Second.mkv"], results.Select(result => Path.GetFileName(result.OutputPath!)));
        // Precision 0 rounds the probed duration to whole seconds, so any value from 0.5 up to 1.5
        // s counts as 1.
        Assert.All(results, result => Assert.Equal(1, double.Parse(TestMedia.Probe(result.OutputPath!).GetProperty("format")
            .GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture), 0));
        Assert.Equal(2, Directory.GetFiles(media.Output).Length);
        // AggregateSegmentResults folds the per-segment results into one result whose OutputPath
        // is the output folder.
        ConversionResult aggregate = ConversionService.AggregateSegmentResults(item, media.Output, results);
        Assert.Equal((true, media.Output), (aggregate.Success, aggregate.OutputPath));

        MediaItem other = await new MediaProbeService(locator).ProbeMetadataOnlyAsync(media.Clip("other.mp4"), CancellationToken.None);
        // Only item's kept segments enter the join, while other contributes its whole length. That
        // is why 3.9–4.2 s is expected instead of 5 s.
        ConversionResult joined = await new ConversionService(locator)
            .ConvertJoinedAsync([item, other], Settings("mkv-h264", media.Output), HardwareCapabilities.None, CancellationToken.None);
        Assert.True(joined.Success, joined.DiagnosticLog);
        Assert.InRange(double.Parse(TestMedia.Probe(joined.OutputPath!).GetProperty("format").GetProperty("duration").GetString()!,
            System.Globalization.CultureInfo.InvariantCulture), 3.9, 4.2);
    }

    /// <summary>
    /// A job reading a missing input must fail and remove both a leftover temporary output and its
    /// auxiliary concat list, leaving Output empty.
    /// </summary>
    [Fact]
    public async Task ExecuteCustomJobAsync_FailureLeavesNoPartialOrAuxiliaryFiles()
    {
        using var media = new TestMedia();
        Directory.CreateDirectory(media.Output);
        string final = Path.Combine(media.Output, "title.mkv");
        // The temporary path is derived from the final path. Writing "partial" into it here
        // simulates what an interrupted encode leaves behind.
        string temporary = OutputPathService.CreateTemporaryPath(final);
        string auxiliary = Path.Combine(media.Output, ".list.ffconcat");
        File.WriteAllText(auxiliary, "ffconcat version 1.0");
        File.WriteAllText(temporary, "partial");
        // ffmpeg writes only to the temporary path, never to final. Because the input file does
        // not exist, ffmpeg exits with an error whose text names missing.mkv.
        var job = new FfmpegJob(final, final, temporary, ["-hide_banner", "-nostdin", "-i", Path.Combine(media.Root, "missing.mkv"), "-y", temporary],
            TimeSpan.FromSeconds(1), "libx264", AuxiliaryPaths: [auxiliary]);
        var service = new ConversionService(new FfmpegLocator());

        ConversionResult result = await service.ExecuteCustomJobAsync(job, new MediaItem { FilePath = final }, CancellationToken.None, "Converting", "title");

        Assert.False(result.Success);
        Assert.Null(result.OutputPath);
        Assert.Contains("missing.mkv", result.DiagnosticLog);
        Assert.Empty(Directory.GetFiles(media.Output));
        // LastCleanupResult records that cleanup was needed and that it succeeded.
        Assert.Equal((true, true), (service.LastCleanupResult!.WasRequired, service.LastCleanupResult.Succeeded));
    }

    /// <summary>
    /// A 60 s, 64x48 lossless source with an AV1 target keeps ffmpeg busy long enough to be
    /// cancelled mid-encode.
    /// </summary>
    [Fact]
    public async Task ConvertBatchAsync_CancelStopsFfmpegAndRemovesThePartialOutput()
    {
        using var media = new TestMedia();
        var locator = new FfmpegLocator();
        MediaItem item = await new MediaProbeService(locator).ProbeMetadataOnlyAsync(
            media.Clip("long.mkv", seconds: 60, size: "64x48", codecArguments: ["-c:v", "ffv1", "-c:a", "flac"]), CancellationToken.None);
        var service = new ConversionService(locator);
        using var cancellation = new CancellationTokenSource();
        service.ProgressChanged += (_, progress) =>
        {
            // Cancels only after progress is above zero and a file exists in Output, so there is a
            // partial output for the service to remove.
            if (progress.Percent > 0 && Directory.GetFiles(media.Output).Length > 0) cancellation.Cancel();
        };

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.ConvertBatchAsync([item], Settings("mp4-av1", media.Output), HardwareCapabilities.None, cancellation.Token));

        Assert.Empty(Directory.GetFiles(media.Output));
        Assert.Equal((true, true), (service.LastCleanupResult!.WasRequired, service.LastCleanupResult.Succeeded));
        Assert.Equal("Cancelled", item.StatusText);
    }
}
