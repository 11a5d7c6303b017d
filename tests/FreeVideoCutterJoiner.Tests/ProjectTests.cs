/*
 * Checks the file-based services that need no conversion: project save, load, legacy formats and
 * damaged input, custom preset store and import, the preset catalogue's favourites, recent use,
 * search and hardware marking, batch edits, conversion history with CSV export, and app settings.
 * xUnit creates a new instance per test, so each test gets its own temp directory, deleted in
 * Dispose, and PathOf places files there. Only the project round-trip runs ffmpeg, through
 * CreateClipAsync and MediaProbeService.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>Project files, custom presets, the preset catalogue, batch edits, the history and the settings.</summary>
public sealed class ProjectTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("fvcj-project-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string PathOf(string name) => Path.Combine(_directory, name);

    /// <summary>
    /// Single throws when the id is missing or appears more than once.
    /// </summary>
    private static ConversionPreset Preset(string id) => PresetCatalog.All.Single(preset => preset.Id == id);

    /// <summary>
    /// Makes a 3 s, 160x120, 10 fps H.264/AAC clip. stderr is read to its end before waiting, and
    /// becomes the assertion message on a non-zero exit.
    /// </summary>
    private async Task<string> CreateClipAsync(string name)
    {
        var path = PathOf(name);
        var start = new ProcessStartInfo(new FfmpegLocator().FfmpegPath)
        {
            ArgumentList =
            {
                "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10",
                "-f", "lavfi", "-i", "sine=frequency=440", "-t", "3", "-c:v", "libx264", "-c:a", "aac", path
            },
            RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    /// <summary>
    /// Sets every kind of per-item edit on a probed item, saves it as a project, loads it and
    /// applies it to a fresh probe of the same file. Equal CaptureItem JSON before and after shows
    /// no edit was lost.
    /// </summary>
    [Fact]
    public async Task EditedQueue_SavedAndOpenedAgain_KeepsEveryEdit()
    {
        var probe = new MediaProbeService(new FfmpegLocator());
        var clip = await CreateClipAsync("clip.mp4");
        File.WriteAllText(PathOf("clip.srt"), "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        var item = await probe.ProbeAsync(clip, CancellationToken.None);
        item.TrimStart = TimeSpan.FromSeconds(0.5);
        item.TrimEnd = TimeSpan.FromSeconds(2.5);
        item.Segments.Add(new MediaSegment { Name = "Middle", Start = TimeSpan.FromSeconds(1), End = TimeSpan.FromSeconds(2) });
        item.Chapters.Add(new MediaChapter { Title = "Opening", Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(1) });
        item.Chapters.Add(new MediaChapter { Title = "Skipped", Start = TimeSpan.FromSeconds(1), End = TimeSpan.FromSeconds(3), IsIncluded = false });
        (item.CropLeft, item.CropTop, item.CropRight, item.CropBottom, item.Rotation) = (8, 4, 8, 4, Rotation.Clockwise90);
        (item.SubtitlePath, item.SubtitleLanguage, item.SubtitleTitle, item.BurnSubtitles) = (PathOf("clip.srt"), "eng", "English", true);
        // The replacement track's codec "aac" matches what the re-probe finds. Its German language
        // must survive ApplyItem over the probed track.
        item.AudioTracks[0] = new MediaTrackMetadata("deu", "German", true, true, false, true, false, false, false) { Codec = "aac" };
        (item.WatermarkPath, item.WatermarkPlacement, item.WatermarkX, item.WatermarkOpacityPercent) = (PathOf("logo.png"), WatermarkPlacement.Custom, 0.25, 60);
        (item.Contrast, item.DenoiseStrength, item.AudioGainDb, item.FadeInSeconds) = (1.4, 2, -3, 1);
        item.JobOptions = new JobConversionOptions { PresetId = "mkv-h264", OutputDirectory = _directory, Quality = 30, RateMode = EncodingRateMode.TargetSize, TargetSizeMb = 50, HdrHandling = HdrHandling.ToneMapToSdr };
        var project = new VideoProject
        {
            Items = [ProjectService.CaptureItem(item)],
            Options = new VideoProjectOptions { Mode = "join", PresetId = "webm-vp9", Quality = 30, JoinFiles = true, JoinStrategy = "Encode", RateMode = "AverageBitrate" }
        };

        ProjectService.Save(PathOf("queue.fvcjproject"), project);
        var loaded = ProjectService.Load(PathOf("queue.fvcjproject"));
        var saved = Assert.Single(loaded.Items);
        var restored = await probe.ProbeAsync(saved.FilePath, CancellationToken.None);
        // ApplyItem lays the saved edits over the re-probed item, so values read from the file
        // come from the new probe.
        ProjectService.ApplyItem(restored, saved);

        // Save writes format version 2.
        Assert.Equal(2, loaded.FormatVersion);
        // Options are compared through JSON because the type's equality would otherwise compare
        // references.
        Assert.Equal(JsonSerializer.Serialize(project.Options), JsonSerializer.Serialize(loaded.Options));
        Assert.Equal(JsonSerializer.Serialize(ProjectService.CaptureItem(item)), JsonSerializer.Serialize(ProjectService.CaptureItem(restored)));
        Assert.Equal("aac", restored.AudioTracks[0].Codec);
        Assert.Equal("deu", restored.AudioTracks[0].Language);
    }

    /// <summary>
    /// A SchemaVersion 1 cutter-joiner file maps "Join" to mode "join" with JoinFiles on and
    /// strategy "Encode", seconds to TimeSpans, Rotation 1 to Clockwise90, and a missing subtitle
    /// language to "und".
    /// </summary>
    [Fact]
    public void LegacyCutterJoinerProjectAndVersionOneProject_Open()
    {
        File.WriteAllText(PathOf("old.fvcproject"), """
            { "SchemaVersion": 1, "Mode": "Join", "PresetId": "mp4-h264", "Quality": 24,
              "Items": [ { "FilePath": "/videos/a.mp4", "DurationSeconds": 60, "TrimStartSeconds": 1.5, "TrimEndSeconds": 50,
                           "AudioTrackCount": 2, "SelectedAudioTrackIndex": 1, "Rotation": 1, "CropLeft": 8,
                           "AudioTracks": [ { "Index": 1, "Language": "deu", "Title": "German", "Default": true } ],
                           "Segments": [ { "Name": "Intro", "StartSeconds": 0, "EndSeconds": 10 } ] } ] }
            """);
        var legacy = ProjectService.Load(PathOf("old.fvcproject"));

        Assert.Equal(("join", true, "Encode", 24), (legacy.Options.Mode, legacy.Options.JoinFiles, legacy.Options.JoinStrategy, legacy.Options.Quality));
        var item = Assert.Single(legacy.Items);
        Assert.Equal((1.5, 50d), (item.TrimStart!.Value.TotalSeconds, item.TrimEnd!.Value.TotalSeconds));
        Assert.Equal((Rotation.Clockwise90, 8, "und"), (item.Rotation, item.CropLeft, item.SubtitleLanguage));
        // SelectedAudioTrackIndex 1 of AudioTrackCount 2 marks only the second track selected. The
        // saved track with Index 1 fills that second slot.
        Assert.Equal([false, true], item.AudioTracks.Select(track => track.IsSelected));
        Assert.Equal(("deu", true), (item.AudioTracks[1].Language, item.AudioTracks[1].IsDefault));
        Assert.Equal(("Intro", 10d), (item.Segments[0].Name, item.Segments[0].End.TotalSeconds));

        // A bare version 1 project gets an empty Mode and the mp4-h264 preset.
        File.WriteAllText(PathOf("v1.fvcproject"), """{ "FormatVersion": 1, "Items": [ { "FilePath": "/videos/b.mkv" } ] }""");
        var versionOne = ProjectService.Load(PathOf("v1.fvcproject"));
        Assert.Equal(("", "mp4-h264", "/videos/b.mkv"), (versionOne.Options.Mode, versionOne.Options.PresetId, versionOne.Items[0].FilePath));
    }

    /// <summary>
    /// Each case must be refused: truncated JSON, no version, version 3, both version markers, a
    /// legacy item with PlaybackSpeed, Options quality 51, an unknown join strategy, a relative
    /// path, a duplicated path, null chapters, and job options quality 4.
    /// </summary>
    [Theory]
    [InlineData("""{ "FormatVersion": 2, "Items": [ """)]
    [InlineData("""{ "Items": [] }""")]
    [InlineData("""{ "FormatVersion": 3, "Items": [] }""")]
    [InlineData("""{ "SchemaVersion": 1, "FormatVersion": 2, "Mode": "cut", "Items": [] }""")]
    [InlineData("""{ "SchemaVersion": 1, "Mode": "cut", "Items": [ { "FilePath": "/v/a.mp4", "PlaybackSpeed": 2 } ] }""")]
    [InlineData("""{ "FormatVersion": 2, "Options": { "Quality": 51 }, "Items": [] }""")]
    [InlineData("""{ "FormatVersion": 2, "Options": { "JoinStrategy": "Stream copy" }, "Items": [] }""")]
    [InlineData("""{ "FormatVersion": 2, "Items": [ { "FilePath": "relative.mp4" } ] }""")]
    [InlineData("""{ "FormatVersion": 2, "Items": [ { "FilePath": "/v/a.mp4" }, { "FilePath": "/v/a.mp4" } ] }""")]
    [InlineData("""{ "FormatVersion": 2, "Items": [ { "FilePath": "/v/a.mp4", "Chapters": null } ] }""")]
    [InlineData("""{ "FormatVersion": 2, "Items": [ { "FilePath": "/v/a.mp4", "JobOptions": { "OutputDirectory": "/out", "Quality": 4 } } ] }""")]
    public void DamagedProject_IsRefused(string json)
    {
        File.WriteAllText(PathOf("damaged.fvcjproject"), json);
        Assert.Throws<InvalidDataException>(() => ProjectService.Load(PathOf("damaged.fvcjproject")));
    }

    /// <summary>
    /// Importing a profile the store already holds gives it a new id and the name "Small MKV (2)".
    /// ToSettings takes the output directory and join strategy from its caller, so "/elsewhere"
    /// replaces the saved "/out".
    /// </summary>
    [Fact]
    public void CustomPreset_ExportedAndImported_ComesBackWithNewIdAndUniqueName()
    {
        var store = new CustomPresetService(PathOf("custom-presets.json"));
        var settings = new ConversionSettings
        {
            Preset = Preset("mkv-h264"), OutputDirectory = "/out", Resolution = "HD (720p)", Quality = 28,
            AudioBitrate = 128, RateMode = EncodingRateMode.AverageBitrate, VideoBitrateKbps = 2500
        };
        var profile = CustomPresetProfile.FromSettings("Small MKV", settings);
        store.Save([profile]);
        CustomPresetService.Export(PathOf("small.fvcpreset"), profile);

        var profiles = store.Load();
        var imported = new PresetCatalogService(PathOf("preset-browser.json")).ImportCustomPreset(PathOf("small.fvcpreset"), store, profiles);

        Assert.NotEqual(profile.Id, imported.Id);
        Assert.Equal(["Small MKV", "Small MKV (2)"], store.Load().Select(value => value.Name));
        var applied = store.Load()[1].ToSettings("/elsewhere", JoinStrategy.Encode);
        Assert.Equal(("mkv-h264", "/elsewhere", "HD (720p)", 28, 128), (applied.Preset.Id, applied.OutputDirectory, applied.Resolution, applied.Quality, applied.AudioBitrate));
        Assert.Equal((EncodingRateMode.AverageBitrate, 2500, JoinStrategy.Encode), (applied.RateMode, applied.VideoBitrateKbps, applied.JoinStrategy));

        profiles[0].IsFavorite = true;
        Assert.Equal([profiles[0]], CustomPresetService.Filter(profiles, "", favoritesOnly: true));
        // "720P" matches both profiles although neither name contains it, so the filter looks past
        // the name and ignores case.
        Assert.Equal(2, CustomPresetService.Filter(profiles, "720P", favoritesOnly: false).Count());

        // A truncated store file makes Load throw instead of returning an empty list.
        File.WriteAllText(PathOf("custom-presets.json"), "{ \"Schema\": 1, \"Profiles\": [ { \"Name\": ");
        Assert.Throws<InvalidDataException>(() => store.Load());
    }

    /// <summary>
    /// Refused cases: truncated JSON, schema 2, no profile, an unknown base preset, an empty name,
    /// and quality 51.
    /// </summary>
    [Theory]
    [InlineData("""{ "Schema": 1, "Profile": { "Name": "Cut""")]
    [InlineData("""{ "Schema": 2, "Profile": { "Name": "Later" } }""")]
    [InlineData("""{ "Schema": 1 }""")]
    [InlineData("""{ "Schema": 1, "Profile": { "Name": "Unknown", "BasePresetId": "mp5" } }""")]
    [InlineData("""{ "Schema": 1, "Profile": { "Name": "", "BasePresetId": "mp4-h264" } }""")]
    [InlineData("""{ "Schema": 1, "Profile": { "Name": "Wide", "Quality": 51 } }""")]
    public void DamagedCustomPreset_GivesInvalidDataException(string json)
    {
        File.WriteAllText(PathOf("bad.fvcpreset"), json);
        Assert.Throws<InvalidDataException>(() => new CustomPresetService(PathOf("custom-presets.json")).Import(PathOf("bad.fvcpreset")));
    }

    /// <summary>
    /// Preferences written by one PresetCatalogService are read by a second instance from the same
    /// file. The favourite sorts first, then the preset used five minutes ago, and then the rest.
    /// </summary>
    [Fact]
    public void PresetCatalog_KeepsFavoritesAndRecentUse_FindsByName_AndMarksMissingHardware()
    {
        var preferences = PathOf("preset-browser.json");
        var first = new PresetCatalogService(preferences);
        first.SetFavorite(PresetCatalogService.BuiltInKey("webm-vp9"), true);
        first.RecordUsed(PresetCatalogService.BuiltInKey("mp3"), DateTimeOffset.UtcNow.AddMinutes(-5));
        var custom = CustomPresetProfile.FromSettings("Grandma's TV", new ConversionSettings { Preset = Preset("mp4-hevc"), OutputDirectory = "" });

        var service = new PresetCatalogService(preferences);
        var catalog = service.GetCatalog(HardwareCapabilities.None, [custom]);

        Assert.Equal(["builtin:webm-vp9", "builtin:mp3"], catalog.Take(2).Select(value => value.CatalogKey));
        Assert.Equal(["builtin:webm-vp9"], service.Search(catalog, null, favoritesOnly: true).Select(value => value.CatalogKey));
        Assert.Equal(["builtin:mp3"], service.Search(catalog, null, recentOnly: true).Select(value => value.CatalogKey));
        Assert.Equal(["social-discord-10mb"], service.Search(catalog, "discord 10").Select(value => value.Preset.Id));
        // "grandma tv" finds "Grandma's TV" despite the apostrophe and the case.
        Assert.Equal("custom:" + custom.Id, Assert.Single(service.Search(catalog, "grandma tv")).CatalogKey);
        Assert.All(service.Search(catalog, "", PresetCategories.Audio), value => Assert.False(value.Preset.SupportsVideo));
        Assert.Contains(catalog, value => value.Preset.Id == "avi-mpeg4" && value.Category == PresetCategories.Legacy);

        // With no hardware reported the NVENC preset stays listed but unavailable. Listing
        // hevc_nvenc as an encoder makes it available.
        Assert.False(catalog.Single(value => value.Preset.Id == "hardware-hevc-nvenc").IsAvailable);
        var withNvenc = service.GetCatalog(new HardwareCapabilities(["hevc_nvenc"]));
        Assert.True(withNvenc.Single(value => value.Preset.Id == "hardware-hevc-nvenc").IsAvailable);

        var discord = catalog.Single(value => value.Preset.Id == "social-discord-10mb").CreateSettings("/out", JoinStrategy.Auto);
        // The Discord preset targets 9 MB with two-pass at 480p.
        Assert.Equal((EncodingRateMode.TargetSize, 9, true, "SD (480p)"), (discord.RateMode, discord.TargetSizeMb, discord.TwoPass, discord.Resolution));
    }

    /// <summary>
    /// Only the Picture and OutputProfile groups are copied. Crop scales with width, so 96 px on
    /// the 1920-wide source becomes 96 × 1280 / 1920 = 64 px on the 1280-wide video. The audio-only
    /// item gets no rotation or crop.
    /// </summary>
    [Fact]
    public void BatchApply_CopiesOnlyTheChosenGroups()
    {
        var source = new MediaItem { FilePath = "/v/source.mp4", Duration = TimeSpan.FromSeconds(60), Width = 1920, Height = 1080, HasVideo = true, HasAudio = true };
        (source.TrimStart, source.CropLeft, source.Rotation, source.WatermarkPath, source.NormalizeAudio) = (TimeSpan.FromSeconds(5), 96, Rotation.Clockwise180, "/v/logo.png", true);
        source.JobOptions = new JobConversionOptions { PresetId = "mov-h264", Quality = 18 };
        var video = new MediaItem { FilePath = "/v/small.mp4", Duration = TimeSpan.FromSeconds(30), Width = 1280, Height = 720, HasVideo = true, HasAudio = true };
        var audio = new MediaItem { FilePath = "/v/song.mp3", Duration = TimeSpan.FromSeconds(30), HasAudio = true };

        var result = BatchEditService.Apply(source, [source, video, audio], new BatchEditOptions { Picture = true, OutputProfile = true });

        Assert.Equal(new BatchEditResult(2, 1, 0), result);
        Assert.Equal((64, Rotation.Clockwise180), (video.CropLeft, video.Rotation));
        Assert.Equal((Rotation.None, 0), (audio.Rotation, audio.CropLeft));
        Assert.All([video, audio], target =>
        {
            // Trim, watermark and audio normalising belong to groups that are off, so they keep
            // their defaults.
            Assert.Equal((null, null, false), (target.TrimStart, target.WatermarkPath, target.NormalizeAudio));
            // JobOptions is copied per target, not shared with the source.
            Assert.NotSame(source.JobOptions, target.JobOptions);
            Assert.Equal(("mov-h264", 18), (target.JobOptions!.PresetId, target.JobOptions.Quality));
        });

        source.AudioTracks.Add(new MediaTrackMetadata("eng", "Main", true, true, false, false, false, false, false) { Codec = "aac" });
        video.AudioTracks.Add(new MediaTrackMetadata(null, null, false, false, false, false, false, false, false) { Codec = "mp3" });
        Assert.Equal(new BatchEditResult(2, 0, 1), BatchEditService.Apply(source, [video, audio], new BatchEditOptions { Tracks = true }));
        // The Tracks group copies the source track's language, title and flags but keeps the
        // target's own codec.
        Assert.Equal(source.AudioTracks[0] with { Codec = "mp3" }, video.AudioTracks.Single());
    }

    [Fact]
    public void History_AppendsNewestFirst_AndExportsCsv()
    {
        var history = new ConversionHistoryService(PathOf("conversion-history.json"));
        var item = new MediaItem { FilePath = PathOf("holiday, part 1.mp4") };
        var settings = new ConversionSettings { Preset = Preset("mp4-h264"), OutputDirectory = _directory, PreferredHardwareEncoder = "NVIDIA NVENC", TargetSizeTolerancePercent = 10, TargetSizeMaximumAttempts = 2 };
        // Two entries are appended, a success and then a failure. Load returns the newest first,
        // so the failure comes before the success.
        history.Append(ConversionHistoryService.Create([item], settings, new ConversionResult(item, true, PathOf("out.mp4"), null, "log"), false));
        history.Append(ConversionHistoryService.Create([item], settings, new ConversionResult(item, false, null, "Encoder \"x\" stopped", "log"), true));

        var entries = history.Load();
        Assert.Equal([false, true], entries.Select(entry => entry.Success));
        Assert.Equal(("holiday, part 1.mp4", "mp4-h264"), (entries[1].InputText, entries[1].JobOptions!.PresetId));
        // Rebuilt settings keep the hardware encoder, target size tolerance and attempt count.
        var rebuilt = entries[1].JobOptions!.ToSettings();
        Assert.Equal(("NVIDIA NVENC", 10d, 2), (rebuilt.PreferredHardwareEncoder, rebuilt.TargetSizeTolerancePercent, rebuilt.TargetSizeMaximumAttempts));

        ConversionHistoryService.ExportCsv(PathOf("history.csv"), entries);
        var lines = File.ReadAllLines(PathOf("history.csv"));
        // One header line plus one line per entry.
        Assert.Equal(3, lines.Length);
        // Text fields are quoted, so the comma in the file name stays inside one field, and inner
        // quotes are doubled: Encoder "x" stopped becomes "Encoder ""x"" stopped".
        Assert.EndsWith("\"Failed\",\"MP4 · H.264\",\"" + PathOf("holiday, part 1.mp4") + "\",\"\",0,\"Encoder \"\"x\"\" stopped\"", lines[1]);
        Assert.Contains("\"Completed\"", lines[2]);
    }

    [Fact]
    public void Settings_SavedAndLoadedAgain_AreTheSame()
    {
        // The settings file lives in a subfolder that does not exist yet.
        var service = new AppSettingsService(Path.Combine(_directory, "settings", "settings.json"));
        var settings = service.Load();
        (settings.Mode, settings.OutputDirectory, settings.LastPresetId, settings.JoinStrategy) = ("join", _directory, "webm-vp9", "Encode");
        (settings.TwoPass, settings.TargetSizeMb, settings.CheckYtDlpUpdatesOnStartup, settings.Language) = (true, 25, true, "de");
        service.Save(settings);

        // A second service reading the same file must give equivalent settings. strict: true also
        // fails on members present on only one side.
        Assert.Equivalent(settings, new AppSettingsService(service.FilePath).Load(), strict: true);
    }
}
