/*
 * Runs end-to-end checks of subtitle editing, media extraction, conversion filters and preview
 * preparation, using the ffmpeg and ffprobe executables in the Tools folder next to the test
 * assembly. Helpers generate small source files with lavfi inputs, convert an item through
 * ConversionService with a preset chosen by id, and read results back through ffprobe or the
 * signalstats filter. Subtitle tests load, edit, undo and redo, serialize and commit documents
 * without media. Each test works in its own temporary directory, which Dispose deletes, and
 * several tests check that listing to prove that no stray outputs or work files are left behind.
 */
using System.Diagnostics;
using System.IO;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class EditingTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("fvc-editing-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Shorthand that turns a number of seconds into a TimeSpan.
    /// </summary>
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    private static string[] Texts(SubtitleDocument document) => document.Cues.Select(cue => cue.Text).ToArray();

    private static string Run(string tool, params string[] arguments)
    {
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and block the tool. The assertion reports standard error if the
        // exit code is not zero.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Tools", tool + ".exe")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error.Result);
        return output.Trim();
    }

    /// <summary>
    /// With csv=p=0, each stream or format section prints its values comma-separated on one line
    /// without a prefix, and lines are joined by newlines, as in "aac,audio".
    /// </summary>
    private static string Probe(string path, string entries) =>
        Run("ffprobe", "-v", "error", "-show_entries", entries, "-of", "csv=p=0", path);

    /// <summary>A 3-second MKV with an AAC track (English) and a SubRip track (French, default).</summary>
    private string CreateMkvWithAudioAndSubtitles()
    {
        var srt = Path.Combine(_directory, "source.srt");
        File.WriteAllText(srt, "1\n00:00:00,500 --> 00:00:02,000\nHello\n");
        var mkv = Path.Combine(_directory, "source.mkv");
        // Maps video, audio and the SRT as three streams; only the subtitle gets the default
        // disposition, which the extraction tests read back as IsDefault.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10:duration=3", "-f", "lavfi", "-i", "sine=duration=3",
            "-i", srt, "-map", "0", "-map", "1", "-map", "2", "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", "-c:s", "srt",
            "-metadata:s:a:0", "language=eng", "-metadata:s:s:0", "language=fra", "-disposition:s:0", "default", mkv);
        return mkv;
    }

    private static async Task<MediaItem> ProbeAsync(string path) =>
        await new MediaProbeService(new FfmpegLocator()).ProbeMetadataOnlyAsync(path, CancellationToken.None);

    private async Task<string> ConvertAsync(MediaItem item, string presetId)
    {
        // First throws if no preset has the given id; outputs go to an "out" subfolder of the test
        // directory.
        var settings = new ConversionSettings { Preset = PresetCatalog.All.First(preset => preset.Id == presetId), OutputDirectory = Directory.CreateDirectory(Path.Combine(_directory, "out")).FullName };
        var result = (await new ConversionService(new FfmpegLocator()).ConvertBatchAsync([item], settings, HardwareCapabilities.None, CancellationToken.None)).Single();
        // The failure message includes the diagnostic log, so an encoder error shows in the test
        // output.
        Assert.True(result.Success, result.Error + result.DiagnosticLog);
        return result.OutputPath!;
    }

    private static int BrightestLuma(string video, double seconds)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Tools", "ffmpeg.exe")) { RedirectStandardError = true };
        // Seeking before -i picks the frame near the given time. The metadata filter prints the
        // frame's maximum luma to standard error.
        foreach (var argument in new[] { "-hide_banner", "-ss", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", video, "-frames:v", "1",
                     "-vf", "signalstats,metadata=print:key=lavfi.signalstats.YMAX", "-f", "null", "-" })
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var log = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Takes the number after the first YMAX key up to the line end; without that key, indexing
        // [1] throws.
        return int.Parse(log.Split("lavfi.signalstats.YMAX=")[1].Split('\n')[0].Trim());
    }

    [Fact]
    public async Task Subtitles_LoadSrtAndAss_EditWithUndoRedo_SaveInBothFormats()
    {
        var srt = Path.Combine(_directory, "in.srt");
        // Uses CRLF line endings; the first cue spans two lines, which load as one text joined
        // with Environment.NewLine.
        File.WriteAllText(srt, "1\r\n00:00:01,000 --> 00:00:02,500\r\nHello\r\nworld\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nSecond\r\n");
        var ass = Path.Combine(_directory, "in.ass");
        // ASS colours are &HAABBGGRR, so &H0000FFFF has red FF, green FF and blue 00, read as
        // #FFFF00. Bold -1 means true, and alignment 8 is top centre on the numpad layout.
        File.WriteAllText(ass, """
            [Script Info]
            ScriptType: v4.00+

            [V4+ Styles]
            Format: Name, Fontname, Fontsize, PrimaryColour, OutlineColour, Bold, Italic, Outline, Shadow, Alignment, MarginL, MarginV
            Style: Default,Verdana,30,&H0000FFFF,&H00000000,-1,0,3,0,8,10,40

            [Events]
            Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text
            Dialogue: 0,0:00:00.50,0:00:01.20,Default,,0,0,0,,Top line\Nwith, comma
            """);
        var files = new SubtitleFileService();

        var fromSrt = await files.LoadAsync(srt);
        var fromAss = await files.LoadAsync(ass);

        Assert.Equal(SubtitleFileFormat.SubRip, fromSrt.Format);
        Assert.Equal(["Hello" + Environment.NewLine + "world", "Second"], Texts(fromSrt));
        Assert.Equal(S(2.5), fromSrt.Cues[0].End);
        Assert.Equal(SubtitleFileFormat.AdvancedSubStationAlpha, fromAss.Format);
        // \N becomes a line break, and the comma survives because Text is the last field of a
        // Dialogue line.
        Assert.Equal("Top line" + Environment.NewLine + "with, comma", fromAss.Cues.Single().Text);
        Assert.Equal(("Verdana", 30d, "#FFFF00", true, SubtitlePosition.TopCenter),
            (fromAss.Style.FontFamily, fromAss.Style.FontSize, fromAss.Style.PrimaryColor, fromAss.Style.Bold, fromAss.Style.Position));

        var session = new SubtitleEditSession(fromSrt);
        var first = session.Document.Cues[0].Id;
        session.UpdateCue(first, S(1), S(2), "Hi");
        session.AddCue(new SubtitleCue { Start = S(0.2), End = S(0.8), Text = "Intro" });
        session.SetStyle(fromAss.Style);
        // An end before the start is refused, and the refused edit does not join the undo history.
        Assert.Throws<InvalidDataException>(() => session.UpdateCue(first, S(5), S(4), "Backwards"));
        // Cues are ordered by start, so the intro at 0.2 s comes first.
        Assert.Equal(["Intro", "Hi", "Second"], Texts(session.Document));

        Assert.True(session.Undo());
        // Two undos revert the style change and then the added cue, leaving the edited first cue
        // and the style of the SRT-loaded document, whose font is Arial.
        Assert.True(session.Undo());
        Assert.Equal(["Hi", "Second"], Texts(session.Document));
        Assert.Equal("Arial", session.Document.Style.FontFamily);
        Assert.True(session.Redo());
        Assert.True(session.Redo());
        Assert.False(session.CanRedo);
        // The session edits its own copy; the loaded document keeps its original text.
        Assert.Equal("Hello" + Environment.NewLine + "world", fromSrt.Cues[0].Text);

        var savedSrt = Path.Combine(_directory, "out.srt");
        var savedAss = Path.Combine(_directory, "out.ass");
        await files.SaveAsync(session.Document, savedSrt, SubtitleFileFormat.SubRip, overwrite: false);
        await files.SaveAsync(session.Document, savedAss, SubtitleFileFormat.AdvancedSubStationAlpha, overwrite: false);
        // With overwrite false, saving onto an existing file throws IOException.
        await Assert.ThrowsAsync<IOException>(() => files.SaveAsync(session.Document, savedSrt, SubtitleFileFormat.SubRip, overwrite: false));

        var reloadedSrt = await files.LoadAsync(savedSrt);
        var reloadedAss = await files.LoadAsync(savedAss);
        Assert.Equal(["Intro", "Hi", "Second"], Texts(reloadedSrt));
        Assert.Equal(["Intro", "Hi", "Second"], Texts(reloadedAss));
        // Start and end times survive the ASS round trip unchanged.
        Assert.Equal(session.Document.Cues.Select(cue => (cue.Start, cue.End)), reloadedAss.Cues.Select(cue => (cue.Start, cue.End)));
        Assert.Equal(("Verdana", "#FFFF00", SubtitlePosition.TopCenter),
            (reloadedAss.Style.FontFamily, reloadedAss.Style.PrimaryColor, reloadedAss.Style.Position));
    }

    [Fact]
    public async Task SubtitleWorkTransaction_PreparesACandidateAndCommitsIt()
    {
        var transaction = new SubtitleWorkTransaction(root: Path.Combine(_directory, "work"));
        var document = new SubtitleDocument();
        document.Cues.Add(new SubtitleCue { Start = S(1), End = S(2), Text = "Hello" });
        var mediaId = Guid.NewGuid();

        // An invalid language tag is refused with FormatException before any file is written.
        await Assert.ThrowsAsync<FormatException>(() => transaction.PrepareAsync(document, mediaId, SubtitleOutputMode.EmbeddedTrack, "not a tag", "", false, false));
        // An empty document has nothing to prepare and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transaction.PrepareAsync(new SubtitleDocument(), mediaId, SubtitleOutputMode.EmbeddedTrack, "en", "", false, false));

        var discarded = await transaction.PrepareAsync(document, mediaId, SubtitleOutputMode.BurnIntoVideo, "en", "", false, false);
        discarded.Dispose();
        // Disposing an uncommitted candidate deletes its file.
        Assert.False(File.Exists(discarded.CandidatePath));

        using var candidate = await transaction.PrepareAsync(document, mediaId, SubtitleOutputMode.EmbeddedTrack, " zh-CN ", "Chinese", true, false);
        Assert.True(File.Exists(candidate.CandidatePath));
        // The language is trimmed before it is stored.
        Assert.Equal("zh-CN", candidate.Language);

        // Commit moves the candidate to the committed path for this media id, so the candidate
        // file no longer exists afterwards.
        var committed = candidate.Commit();

        Assert.Equal(transaction.GetCommittedPath(mediaId), committed);
        Assert.False(File.Exists(candidate.CandidatePath));
        Assert.Equal(["Hello"], Texts(await new SubtitleFileService().LoadAsync(committed)));
    }

    [Fact]
    public void SubtitleTimesAndStyles_ParseTypedTimesAndFallBackToUsableStyles()
    {
        // Surrounding spaces are trimmed, and the fraction is read as milliseconds.
        Assert.True(SubtitleCue.TryParseTime(" 01:02:03.450 ", out var time));
        Assert.Equal(new TimeSpan(0, 1, 2, 3, 450), time);
        Assert.Equal("01:02:03.450", SubtitleCue.FormatTime(time));
        // The fractional part is optional; negative values, bare seconds and null are rejected.
        Assert.True(SubtitleCue.TryParseTime("00:00:07", out time));
        Assert.Equal(S(7), time);
        Assert.False(SubtitleCue.TryParseTime("-00:00:01.000", out _));
        Assert.False(SubtitleCue.TryParseTime("1.5", out _));
        Assert.False(SubtitleCue.TryParseTime(null, out _));

        // Every style value here is unusable except the outline colour.
        var document = new SubtitleDocument { Style = new SubtitleStyle { PrimaryColor = "red", OutlineColor = "#00ff80", FontFamily = " ", FontSize = double.NaN } };
        document.Cues.Add(new SubtitleCue { Start = S(0), End = S(1), Text = "x" });
        var ass = new SubtitleFileService().Serialize(document, SubtitleFileFormat.AdvancedSubStationAlpha);

        // Style fields follow the V4+ order: name, font, size, primary, secondary, outline. "red"
        // falls back to white &H00FFFFFF, the blank font to Arial and NaN to 42. #00ff80 is
        // written in BGR order as &H0080FF00.
        Assert.Contains("Style: Default,Arial,42,&H00FFFFFF,&H000000FF,&H0080FF00,", ass);
    }

    [Fact]
    public async Task Extraction_WritesTheAudioAndSubtitleStreamsOfAnMkv_AFrameAndAnImageSequence()
    {
        var mkv = CreateMkvWithAudioAndSubtitles();
        var service = new MediaExtractionService(new FfmpegLocator());
        var started = new List<int>();
        var progress = new List<MediaExtractionProgress>();
        service.BatchItemStarting += (_, e) => started.Add(e.ItemNumber);
        service.ProgressChanged += (_, e) => { lock (progress) progress.Add(e); };

        var streams = await service.ProbeExtractableStreamsAsync(mkv, CancellationToken.None);

        // The type index counts streams within each kind, so both the audio and the subtitle
        // stream are index 0.
        Assert.Equal([(ExtractableStreamKind.Audio, 0, "aac", "eng", false), (ExtractableStreamKind.Subtitle, 0, "subrip", "fra", true)],
            streams.Select(stream => (stream.Kind, stream.TypeIndex, stream.Codec, stream.Language, stream.IsDefault)));
        var requests = streams.Select(stream => new StreamExtractionRequest(mkv, stream,
            Path.Combine(_directory, "out-" + stream.Kind + MediaExtractionService.SuggestExtension(stream)), true)).ToArray();
        var batch = await service.ExtractStreamsBatchAsync(requests, CancellationToken.None);

        // Batch item numbers start at 1 and the items run in request order.
        Assert.Equal([1, 2], started);
        Assert.Equal(requests.Select(request => request.OutputPath), batch.CompletedOutputPaths);
        Assert.Equal("aac,audio", Probe(batch.CompletedOutputPaths[0], "stream=codec_type,codec_name"));
        Assert.Contains("Hello", File.ReadAllText(batch.CompletedOutputPaths[1]));

        // A width of 80 on the 160x120 source gives 80x60, keeping the aspect ratio.
        var frame = await service.ExtractFrameAsync(new FrameExtractionRequest(mkv, S(1.5), Path.Combine(_directory, "frame.jpg"), 2, 80), CancellationToken.None);
        Assert.Equal("80,60", Probe(frame.OutputPaths[0], "stream=width,height"));

        // From 0.5 s to 2.5 s in steps of 0.5 s gives (2.5 - 0.5) / 0.5 = 4 frames, at 0.5, 1.0,
        // 1.5 and 2.0; the end is not included.
        var sequence = await service.ExtractImageSequenceAsync(new ImageSequenceExtractionRequest(mkv, S(0.5), S(2.5), S(0.5), Path.Combine(_directory, "frames"), ".png", 2, null), CancellationToken.None);
        Assert.Equal(4, sequence.OutputPaths.Count);
        Assert.All(sequence.OutputPaths, path => Assert.Equal("160,120", Probe(path, "stream=width,height")));
        Assert.Equal("Completed · 4 frames", progress.Last().Detail);
        // Ordinal ordering puts "frame.jpg" before "frames". The listing proves that no temporary
        // files remain.
        Assert.Equal(["frame.jpg", "frames", "out-Audio.m4a", "out-Subtitle.srt", "source.mkv", "source.srt"],
            Directory.GetFileSystemEntries(_directory).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Extraction_NeverOverwrites_ReportsBatchFailureAndCancellation_AndChecksTheFrameCount()
    {
        var mkv = CreateMkvWithAudioAndSubtitles();
        var service = new MediaExtractionService(new FfmpegLocator());
        var streams = await service.ProbeExtractableStreamsAsync(mkv, CancellationToken.None);
        var existing = Path.Combine(_directory, "existing.srt");
        File.WriteAllText(existing, "keep");
        var audio = Path.Combine(_directory, "audio.m4a");

        // The second request targets a file that already exists, so the batch fails on item 2 of
        // 2.
        var failed = await Assert.ThrowsAsync<MediaExtractionBatchFailedException>(() => service.ExtractStreamsBatchAsync(
            [new StreamExtractionRequest(mkv, streams[0], audio, true), new StreamExtractionRequest(mkv, streams[1], existing, true)], CancellationToken.None));
        Assert.Equal((2, 2), (failed.FailedItemNumber, failed.TotalItems));
        // The audio output written before the failure stays on disk and is reported.
        Assert.Equal([audio], failed.CompletedOutputPaths);
        Assert.Equal("keep", File.ReadAllText(existing));

        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        // A token cancelled beforehand stops the batch before any item is written, so never.srt is
        // not created.
        var canceled = await Assert.ThrowsAsync<MediaExtractionBatchCanceledException>(() => service.ExtractStreamsBatchAsync(
            [new StreamExtractionRequest(mkv, streams[1], Path.Combine(_directory, "never.srt"), true)], cancellation.Token));
        Assert.Empty(canceled.CompletedOutputPaths);

        var shortfall = await Assert.ThrowsAsync<InvalidDataException>(() => service.ExtractImageSequenceAsync(
            new ImageSequenceExtractionRequest(mkv, S(0), S(5), S(1), Path.Combine(_directory, "frames"), ".jpg", 2, null), CancellationToken.None));
        Assert.Equal("The media engine created 3 frames; 5 were expected.", shortfall.Message);
        // No "frames" folder remains after the shortfall, and no extraction wrote over
        // existing.srt.
        Assert.Equal(["audio.m4a", "existing.srt", "source.mkv", "source.srt"],
            Directory.GetFileSystemEntries(_directory).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Conversion_BurnsSubtitlesIntoThePicture_OrAddsThemAsASoftTrack_OnATrimmedClip()
    {
        var source = Path.Combine(_directory, "black.mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=black:size=320x240:rate=10:duration=3", "-f", "lavfi", "-i", "sine=duration=3",
            "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", source);
        // The path contains an apostrophe, so the burned output showing text proves the path
        // reached the subtitle filter intact.
        var srt = Path.Combine(_directory, "it's white.srt");
        File.WriteAllText(srt, "1\n00:00:00,300 --> 00:00:00,800\nHELLO HELLO\n\n2\n00:00:01,500 --> 00:00:02,500\nHELLO HELLO\n");
        async Task<MediaItem> Trimmed()
        {
            var item = await ProbeAsync(source);
            (item.TrimStart, item.TrimEnd, item.SubtitlePath) = (S(1), S(3), srt);
            return item;
        }

        var burned = await Trimmed();
        burned.BurnSubtitles = true;
        var burnedOutput = await ConvertAsync(burned, "mp4-h264");
        var soft = await Trimmed();
        soft.SubtitleLanguage = "fra";
        soft.SubtitleTitle = "Français";
        var softOutput = await ConvertAsync(soft, "mkv-h264");
        var softMp4 = await Trimmed();
        softMp4.SubtitleLanguage = "en";
        var softMp4Output = await ConvertAsync(softMp4, "mp4-h264");
        // "x" is not a usable language, so the built command tags the track "und".
        softMp4.SubtitleLanguage = "x";
        Assert.Contains("language=und", FfmpegCommandBuilder.Build(softMp4, new ConversionSettings { Preset = PresetCatalog.All[0], OutputDirectory = _directory }, HardwareCapabilities.None).Arguments);

        Assert.Equal("video\naudio", Probe(burnedOutput, "stream=codec_type"));
        // Output 1.0 s is source 2.0 s, inside the second cue, so the white text raises the
        // maximum luma. At output 0.3 s (source 1.3 s) no cue is shown, and the frame stays black.
        Assert.True(BrightestLuma(burnedOutput, 1.0) > 150);
        Assert.True(BrightestLuma(burnedOutput, 0.3) < 40);
        // The subtitle stream is listed last, so its line is the last of the probe output.
        Assert.Equal("subrip,fra,Français", Probe(softOutput, "stream=codec_name:stream_tags=language,title").Split('\n').Last().Trim());
        // A soft track leaves the picture black.
        Assert.True(BrightestLuma(softOutput, 1.0) < 40);
        var cueStart = double.Parse(Run("ffprobe", "-v", "error", "-select_streams", "s", "-show_entries", "packet=pts_time", "-of", "csv=p=0", softOutput),
            System.Globalization.CultureInfo.InvariantCulture);
        // The cue that starts at source 1.5 s starts near 0.5 s after the 1 s trim.
        Assert.InRange(cueStart, 0.45, 0.6);
        Assert.All(new[] { softOutput, softMp4Output }, output => Assert.InRange(double.Parse(Probe(output, "format=duration"),
            System.Globalization.CultureInfo.InvariantCulture), 1.9, 2.15));
        // MP4 stores the subtitle as mov_text, and "en" is written as "eng".
        Assert.Equal("mov_text,eng", Probe(softMp4Output, "stream=codec_name:stream_tags=language").Split('\n').Last().Trim());
    }

    [Fact]
    public async Task Conversion_CropRotationAndWatermark_GiveTheExpectedOutputSize()
    {
        var source = Path.Combine(_directory, "source.mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10:duration=2", "-c:v", "libx264", "-preset", "ultrafast", source);
        var logo = Path.Combine(_directory, "logo.png");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=red:size=64x32", "-frames:v", "1", logo);

        var item = await ProbeAsync(source);
        (item.CropLeft, item.CropRight, item.CropTop, item.CropBottom) = (20, 60, 10, 30);
        item.Rotation = Rotation.Clockwise90;
        item.WatermarkPath = logo;
        item.WatermarkPlacement = WatermarkPlacement.TopLeft;
        (item.WatermarkX, item.WatermarkY) = (0, 0);

        var output = await ConvertAsync(item, "mp4-h264");

        // The 90° rotation swaps 240x200 to 200x240; the watermark does not change the frame size.
        Assert.Equal("200,240", Probe(output, "stream=width,height"));
    }

    [Fact]
    public async Task Preview_MakesAProxyForASourceMediaElementCannotPlay_AndFramesForScrubbing()
    {
        var avi = Path.Combine(_directory, "source.avi");
        // MPEG-4 Part 2 video with MP3 audio needs a proxy, while the H.264/AAC copy below plays
        // as it is.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10:duration=3", "-f", "lavfi", "-i", "sine=duration=3",
            "-c:v", "mpeg4", "-c:a", "mp3", avi);
        var mp4 = Path.Combine(_directory, "source.mp4");
        Run("ffmpeg", "-v", "error", "-i", avi, "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", mp4);
        var proxies = new PreviewProxyService(new FfmpegLocator());
        var reports = new List<PreviewPreparationProgress>();
        var progress = new Progress<PreviewPreparationProgress>(report => { lock (reports) reports.Add(report); });

        var original = await proxies.PrepareAsync(await ProbeAsync(mp4), progress, CancellationToken.None, false);
        var proxy = await proxies.PrepareAsync(await ProbeAsync(avi), progress, CancellationToken.None, false);

        Assert.Equal((mp4, false), (original.FilePath, original.IsProxy));
        Assert.True(proxy.IsProxy);
        Assert.Equal("h264,video\naac,audio", Probe(proxy.FilePath, "stream=codec_name,codec_type"));
        // Preparing the same source again returns an equal result instead of making a new proxy.
        Assert.Equal(proxy, await proxies.PrepareAsync(await ProbeAsync(avi), progress, CancellationToken.None, false));
        // Passing true forces a proxy even for a source that could play directly.
        var forced = await proxies.PrepareAsync(await ProbeAsync(mp4), progress, CancellationToken.None, true);
        Assert.True(forced.IsProxy);
        // At least one report must fall strictly between 0 and 100 percent, so progress is
        // reported during encoding and not just at start and end.
        lock (reports) Assert.Contains(reports, report => report.Message == "Optimizing preview for smooth playback" && report.Percent is > 0 and < 100);

        var frames = new PreviewFrameService(new FfmpegLocator());
        var middle = await frames.ExtractAsync(avi, S(1), CancellationToken.None);
        // The 3-second request falls at the very end of the 3-second clip and must still return a
        // full-size frame.
        var end = await frames.ExtractAsync(avi, S(3), CancellationToken.None);
        Assert.True(Path.IsPathRooted(middle));
        Assert.Equal("320,240", Probe(middle, "stream=width,height"));
        Assert.Equal("320,240", Probe(end, "stream=width,height"));

        // A source that never delivers data keeps ffmpeg waiting until the request is cancelled.
        var fifo = Path.Combine(_directory, "stalled.ts");
        // mkfifo creates a named pipe with no writer.
        Process.Start("mkfifo", [fifo])!.WaitForExit();
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // The token cancels after one second; the 20-second WaitAsync limits how long the test can
        // hang if cancellation fails.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => frames.ExtractAsync(fifo, S(1), cancellation.Token).WaitAsync(TimeSpan.FromSeconds(20)));
        // The proxies and frames are deleted here because Dispose removes only the test directory.
        foreach (var cached in new[] { proxy.FilePath, forced.FilePath, middle, end }) File.Delete(cached);
    }
}
