/*
 * End-to-end tests of CliConversionRunner. Each test builds clips with TestMedia, runs the command
 * line, and checks the exit code, the JSON report, the progress lines, and the streams of the
 * output probed from disk. The exit codes used here are 0 for success, 1 for a usage error and 2
 * for a refused lossless join. Unless --report and --progress name other files, the report and the
 * progress log go into the output folder under the "free-video-converter-" prefix, which
 * MediaFiles filters out so that only media is counted.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using FreeVideoConverter.Diagnostics;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class CommandLineTests
{
    /// <summary>
    /// Every run writes into the TestMedia output folder and adds the options passed to it.
    /// </summary>
    private static Task<int> Convert(TestMedia media, params string[] options) =>
        CliConversionRunner.RunAsync(["--convert", "--output-dir", media.Output, .. options]);

    private static JsonElement Report(TestMedia media) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(media.Output, "free-video-converter-report.json"))).RootElement;

    /// <summary>
    /// Only the file names of the reported outputs are compared.
    /// </summary>
    private static string[] Outputs(JsonElement report) => report.GetProperty("Results").EnumerateArray()
        .Select(result => Path.GetFileName(result.GetProperty("Output").GetString()!)).ToArray();

    private static string[] MediaFiles(TestMedia media) => Directory.GetFiles(media.Output)
        .Select(Path.GetFileName).Where(name => !name!.StartsWith("free-video-converter-", StringComparison.Ordinal)).Order().ToArray()!;

    [Fact]
    public void GetPresetCatalogJson_ListsEveryPresetWithItsExtensionAndAudioSupport()
    {
        JsonElement[] presets = JsonDocument.Parse(CliConversionRunner.GetPresetCatalogJson()).RootElement.EnumerateArray().ToArray();

        Assert.Equal(PresetCatalog.All.Select(preset => preset.Id), presets.Select(preset => preset.GetProperty("Id").GetString()));
        Assert.Equal(PresetCatalog.All.Select(preset => preset.Extension), presets.Select(preset => preset.GetProperty("Extension").GetString()));
        // The catalogue must mark gif as silent and mp3 as carrying audio.
        Assert.False(presets.Single(preset => preset.GetProperty("Id").GetString() == "gif").GetProperty("supportsAudio").GetBoolean());
        Assert.True(presets.Single(preset => preset.GetProperty("Id").GetString() == "mp3").GetProperty("supportsAudio").GetBoolean());
    }

    [Fact]
    public void HelpText_NamesTheProductAndEveryOptionTheParserReads()
    {
        string help = CliConversionRunner.HelpText;

        Assert.StartsWith(BrandingService.Current.DisplayTitle + " command line", help);
        Assert.Contains("Free Video Cutter Joiner", help);
        Assert.Contains("FreeVideoCutterJoiner.exe --convert", help);
        foreach (string option in new[]
                 {
                     "--input", "--output-dir", "--preset", "--join", "--join-strategy", "--resolution", "--frame-rate", "--quality",
                     "--audio-bitrate", "--rate-mode", "--video-bitrate", "--target-size", "--two-pass", "--no-hardware",
                     "--no-metadata", "--single-track", "--hdr", "--report", "--progress"
                 })
            Assert.Matches(Regex.Escape(option) + @"(?![\w-])", help);
    }

    [Fact]
    public async Task Convert_OneInputWritesTheOutputReportAndProgress()
    {
        using var media = new TestMedia();
        // The MPEG-4 and MP3 source forces a real re-encode to the H.264 and AAC that the mp4-h264
        // preset produces.
        string input = media.Clip("clip.mkv", codecArguments: ["-c:v", "mpeg4", "-c:a", "libmp3lame"]);

        Assert.Equal(0, await Convert(media, "--input", input, "--preset", "mp4-h264"));

        JsonElement report = Report(media);
        Assert.True(report.GetProperty("Success").GetBoolean());
        Assert.Equal(["clip.mp4"], Outputs(report));
        Assert.Equal(["clip.mp4"], MediaFiles(media));
        string output = Path.Combine(media.Output, "clip.mp4");
        Assert.Equal(["h264"], TestMedia.Codecs(output, "video"));
        Assert.Equal(["aac"], TestMedia.Codecs(output, "audio"));
        // The progress file holds one JSON object per line. It must open with "started", reach 100
        // percent at least once, and close with a "completed" line that has status "succeeded" and
        // exit code 0.
        JsonElement[] progress = File.ReadAllLines(Path.Combine(media.Output, "free-video-converter-progress.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal("started", progress[0].GetProperty("kind").GetString());
        Assert.Contains(progress, line => line.GetProperty("kind").GetString() == "progress" && line.GetProperty("percent").GetDouble() == 100);
        Assert.Equal(("completed", "succeeded", 0), (progress[^1].GetProperty("kind").GetString(),
            progress[^1].GetProperty("status").GetString(), progress[^1].GetProperty("exitCode").GetInt32()));
    }

    [Fact]
    public async Task Convert_BatchOfTwoNeverOverwritesAnExistingOutput()
    {
        using var media = new TestMedia();
        string first = media.Clip("first.mp4");
        string second = media.Clip("second.mp4");
        Directory.CreateDirectory(media.Output);
        // An existing first.webm must survive. The new output takes the next free name, "first
        // (2).webm".
        File.WriteAllText(Path.Combine(media.Output, "first.webm"), "keep");

        Assert.Equal(0, await Convert(media, "--input", first, "--input", second, "--preset", "webm-vp9", "--no-hardware"));

        Assert.Equal(["first (2).webm", "second.webm"], Outputs(Report(media)));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(media.Output, "first.webm")));
        Assert.Equal(["first (2).webm", "first.webm", "second.webm"], MediaFiles(media));
        Assert.Equal(["vp9"], TestMedia.Codecs(Path.Combine(media.Output, "second.webm"), "video"));
    }

    /// <summary>
    /// Compatible clips joined on "auto" take the lossless path, unless bitrate mode with two
    /// passes requires encoding. The mp3 preset yields an audio-only join.
    /// </summary>
    [Theory]
    [InlineData("auto", "Joined video lossless.mp4")]
    [InlineData("lossless", "Joined video lossless.mp4")]
    [InlineData("encode", "Joined video.mp4")]
    [InlineData("auto", "Joined video.mp4", "--rate-mode", "bitrate", "--video-bitrate", "300", "--two-pass")]
    [InlineData("auto", "Joined audio.mp3", "--preset", "mp3")]
    public async Task Convert_JoinWithEachStrategyOnCompatibleClips(string strategy, string expected, params string[] options)
    {
        using var media = new TestMedia();
        string first = media.Clip("first.mp4");
        // The second clip lasts 1 s, so the joined length must come out between 2.9 and 3.2 s.
        string second = media.Clip("second.mp4", seconds: 1);

        Assert.Equal(0, await Convert(media, ["--input", first, "--input", second, "--join", "--join-strategy", strategy, .. options]));

        Assert.Equal([expected], Outputs(Report(media)));
        Assert.Equal([expected], MediaFiles(media));
        JsonElement output = TestMedia.Probe(Path.Combine(media.Output, expected));
        Assert.InRange(double.Parse(output.GetProperty("format").GetProperty("duration").GetString()!, CultureInfo.InvariantCulture), 2.9, 3.2);
    }

    [Fact]
    public async Task Convert_JoinOfIncompatibleClipsIsRefusedLosslessAndEncodedOnAuto()
    {
        using var media = new TestMedia();
        string first = media.Clip("first.mp4");
        // Frame size and rate differ from the first clip, so the clips cannot be joined
        // losslessly.
        string second = media.Clip("second.mp4", size: "320x240", rate: 30);

        // Lossless-only is refused with exit code 2 and an error in the report, and no media file
        // is written.
        Assert.Equal(2, await Convert(media, "--input", first, "--input", second, "--join", "--join-strategy", "lossless"));
        JsonElement refused = Report(media);
        Assert.False(refused.GetProperty("Success").GetBoolean());
        Assert.StartsWith("Lossless join is unavailable", refused.GetProperty("Results")[0].GetProperty("Error").GetString());
        Assert.Empty(MediaFiles(media));

        // The second run writes its report and progress elsewhere because the default report from
        // the refused run already exists. On "auto" it encodes to 160x120 rather than the second
        // clip's 320x240.
        Assert.Equal(0, await CliConversionRunner.RunAsync(["--convert", "--output-dir", media.Output, "--input", first, "--input", second, "--join",
            "--report", Path.Combine(media.Root, "auto.json"), "--progress", Path.Combine(media.Root, "auto.jsonl")]));
        Assert.Equal(["Joined video.mp4"], MediaFiles(media));
        JsonElement video = TestMedia.Probe(Path.Combine(media.Output, "Joined video.mp4")).GetProperty("streams")[0];
        Assert.Equal((160, 120), (video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32()));
    }

    [Fact]
    public async Task Convert_TargetSizeWithTwoPassesLandsInsideItsPlan()
    {
        using var media = new TestMedia();
        // Per-frame noise in a lossless FFV1 source leaves little to compress, so reaching the
        // target depends on the rate control.
        string input = media.Clip("noise.mkv", seconds: 4,
            codecArguments: ["-vf", "noise=alls=100:allf=t", "-c:v", "ffv1", "-c:a", "flac"]);

        Assert.Equal(0, await Convert(media, "--input", input, "--rate-mode", "target-size", "--target-size", "1", "--two-pass"));

        long size = new FileInfo(Path.Combine(media.Output, "noise.mp4")).Length;
        // The output must land within 5 % of 1 MiB, about 996,147 to 1,101,005 bytes, and the
        // two-pass log files must be gone afterwards.
        Assert.InRange(size, 1024 * 1024 * 0.95, 1024 * 1024 * 1.05);
        Assert.Equal(["noise.mp4"], MediaFiles(media));
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "FreeVideoConverter", "PassLogs"), "fvc-*"));
    }

    [Fact]
    public async Task Convert_HdrSourceIsToneMappedToSdr()
    {
        using var media = new TestMedia();
        // A 10-bit BT.2020 source with the SMPTE 2084 transfer, which must come out as 8-bit
        // yuv420p with BT.709 transfer and primaries.
        string input = media.Clip("hdr.mkv", seconds: 1, codecArguments: ["-c:v", "ffv1", "-pix_fmt", "yuv420p10le", "-color_primaries", "bt2020",
            "-color_trc", "smpte2084", "-colorspace", "bt2020nc", "-c:a", "flac"]);

        Assert.Equal(0, await Convert(media, "--input", input, "--preset", "mp4-h264", "--hdr", "sdr"));

        JsonElement video = TestMedia.Probe(Path.Combine(media.Output, "hdr.mp4")).GetProperty("streams")[0];
        Assert.Equal(("yuv420p", "bt709", "bt709"), (video.GetProperty("pix_fmt").GetString(),
            video.GetProperty("color_transfer").GetString(), video.GetProperty("color_primaries").GetString()));
    }

    [Fact]
    public async Task Convert_UsageErrorsExitWithOneAndReportThem()
    {
        using var media = new TestMedia();
        string input = media.Clip("clip.mp4", seconds: 1);

        // An unknown preset exits with 1, and the report carries the exact message together with
        // IsUsageError set.
        Assert.Equal(1, await Convert(media, "--input", input, "--preset", "no-such-preset"));
        JsonElement report = Report(media);
        Assert.Equal(("Unknown preset 'no-such-preset'.", true), (report.GetProperty("Message").GetString(), report.GetProperty("IsUsageError").GetBoolean()));

        string joinReport = Path.Combine(media.Root, "join.json");
        // --join with a single input is a usage error.
        Assert.Equal(1, await CliConversionRunner.RunAsync(["--convert", "--output-dir", media.Output, "--input", input, "--join",
            "--report", joinReport, "--progress", Path.Combine(media.Root, "join.jsonl")]));
        Assert.Contains("--join requires at least two", File.ReadAllText(joinReport));

        // The default report of the first run is there already: report and progress paths must be new files.
        Assert.Equal(1, await Convert(media, "--input", input));
        // None of the three failing runs writes any media.
        Assert.Empty(MediaFiles(media));
    }
}
