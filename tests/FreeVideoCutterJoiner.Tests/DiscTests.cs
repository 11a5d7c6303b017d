/*
 * Runs end-to-end checks of disc authoring and import against real media made with ffmpeg. Each
 * authoring test probes generated clips and authors them to a folder and an ISO. It then scans the
 * result back through DiscSourceImportService and, for the DVD case, prepares and converts a
 * title, saves and restores it, and releases its files. Some tests patch bytes in the authored
 * control files to steer the importer down another parsing branch. Other tests build broken
 * folders to get each scan error code, or alter the tool hash manifest for the duration of one
 * test.
 */
using System.Diagnostics;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>Disc import and DVD / Blu-ray authoring. The tests of this class share Tools/Disc, so they run one at a time.</summary>
public sealed class DiscTests : IDisposable
{
    /// <summary>
    /// The generated clips are two seconds long, so every scan here asks for short titles too.
    /// </summary>
    private static readonly DiscSourceScanOptions AllTitles = new() { IncludeShortTitles = true };
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fvc-disc-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task DvdWithMenu_IsAuthoredAsFolderAndIso_ImportedBack_AndATitleConverts()
    {
        var locator = new FfmpegLocator();
        var probe = new MediaProbeService(locator);
        var items = new List<MediaItem>
        {
            await probe.ProbeAsync(MakeClip("one", 2, 320, 240), default),
            await probe.ProbeAsync(MakeClip("two", 2, 320, 240), default)
        };
        var service = new DiscAuthoringService(locator, new DiscToolLocator());
        var phases = new List<string>();
        // The lock guards the list in case progress is raised off the test thread.
        service.ProgressChanged += (_, progress) => { lock (phases) phases.Add(progress.Phase); };

        var result = await service.AuthorAsync(items, new DiscAuthoringOptions
        {
            OutputDirectory = Path.Combine(_root, "out"),
            DiscTitle = "Test DVD",
            MenuTheme = DiscMenuTheme.Simple
        }, default);

        Assert.Equal(2, result.TitleCount);
        Assert.Equal(Path.Combine(_root, "out", "Test DVD DVD"), result.DvdFolder);
        Assert.True(new FileInfo(result.IsoPath!).Length > 0);
        Assert.Contains("Creating DVD menu", phases);
        // Only the DVD folder and the ISO may be left in the output directory, so work files must
        // be gone by the time AuthorAsync returns.
        Assert.Equal(["Test DVD DVD", "Test DVD.iso"], Directory.EnumerateFileSystemEntries(Path.Combine(_root, "out")).Select(Path.GetFileName).Order());
        // The menu's first navigation pack holds the button count (PCI byte 113) and then 18-byte button entries
        // (PCI byte 142 on) that start with each button's area: both title rows must have one.
        var nav = File.ReadAllBytes(Path.Combine(result.DvdFolder!, "VIDEO_TS", "VIDEO_TS.VOB"))[0x2D..0x82D];
        Assert.Equal(2, nav[113]);
        // Each value joins the low two bits of the byte after an entry's start, as the high bits,
        // with the next byte: 640 is (2 << 8) | 128.
        Assert.Equal([640, 640], new[] { 142, 160 }.Select(entry => ((nav[entry + 1] & 3) << 8) | nav[entry + 2]));

        var scan = await new DiscSourceImportService().ScanAsync(result.DvdFolder!, AllTitles);
        Assert.Equal(DiscSourceKind.DvdVideo, scan.Kind);
        Assert.Equal(2, scan.Titles.Count);
        // A null stream id falls back to 0, which fails the comparison rather than throwing.
        Assert.Equal(("ac3", 0x80), (scan.Titles[0].AudioTracks.Single().Codec, scan.Titles[0].AudioTracks.Single().StreamId ?? 0));

        // An LPCM audio stream (coding mode 4 in the title set's audio attributes) has its own stream-id range.
        var titleSetCopy = Directory.CreateDirectory(Path.Combine(_root, "lpcm", "VIDEO_TS")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(result.DvdFolder!, "VIDEO_TS"))) File.Copy(file, Path.Combine(titleSetCopy, Path.GetFileName(file)));
        var ifo = File.ReadAllBytes(Path.Combine(titleSetCopy, "VTS_01_0.IFO"));
        // Keeps the low five bits of the attribute byte and writes 4 into the top three.
        ifo[0x204] = (byte)((ifo[0x204] & 0x1F) | (4 << 5));
        File.WriteAllBytes(Path.Combine(titleSetCopy, "VTS_01_0.IFO"), ifo);
        var lpcm = (await new DiscSourceImportService().ScanAsync(Path.GetDirectoryName(titleSetCopy)!, AllTitles)).Titles[0].AudioTracks.Single();
        Assert.Equal(("pcm-dvd", 0xA0), (lpcm.Codec, lpcm.StreamId ?? 0));

        // Queues only the second title, so the adapter prepares a single item.
        var queue = DiscSourceSelection.CreateQueueItems(scan, [scan.Titles[1].Id]);
        var adapter = new DiscTitleMediaItemAdapter(locator, Path.Combine(_root, "work"));
        var prepared = (await adapter.CreateMediaItemsAsync(queue)).Single();
        // The preparation info links the prepared media item to the queue item it came from.
        Assert.True(adapter.TryGetPreparationInfo(prepared, out var info));
        Assert.Same(queue[0], info!.Source);
        Assert.Equal(queue[0].DisplayName, prepared.Title);
        Assert.True(prepared.HasVideo && prepared.HasAudio);
        Assert.InRange(prepared.Duration.TotalSeconds, 1.5, 2.5);

        // Hardware acceleration is off so the conversion uses software encoding.
        var settings = new ConversionSettings { Preset = PresetCatalog.All[0], OutputDirectory = Directory.CreateDirectory(Path.Combine(_root, "converted")).FullName, UseHardwareAcceleration = false };
        var converted = Assert.Single(await new ConversionService(locator).ConvertBatchAsync([prepared], settings, HardwareCapabilities.None, default));
        Assert.True(converted.Success, converted.Error);
        Assert.True(File.Exists(converted.OutputPath));

        // A saved project keeps the disc title, and loading it prepares the title again.
        var saved = ProjectService.CaptureItem(prepared, info.Source);
        // The title is prepared again from the restored project entry, giving a second prepared
        // file separate from the first.
        var restored = (await adapter.CreateMediaItemsAsync([ProjectService.RestoreDiscTitle(saved.DiscTitle!)])).Single();
        Assert.Equal(prepared.Duration, restored.Duration);

        // Releasing one item deletes its prepared file and forgets it, while the restored item's
        // file stays until the adapter is disposed.
        await adapter.ReleaseAsync(prepared);
        Assert.False(File.Exists(info.PreparedPath));
        Assert.False(adapter.TryGetPreparationInfo(prepared, out _));
        Assert.True(File.Exists(restored.FilePath));
        await adapter.DisposeAsync();
        Assert.False(File.Exists(restored.FilePath));
    }

    [Fact]
    public async Task BluRay_IsAuthoredAsFolderAndIso_AndImportedBackWithChapters()
    {
        var locator = new FfmpegLocator();
        var item = await new MediaProbeService(locator).ProbeAsync(MakeClip("movie", 2, 320, 240), default);
        // Two one-second segments become the two chapters that are read back from the playlist.
        item.Segments = [
            new MediaSegment { Name = "Start", Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(1) },
            new MediaSegment { Name = "End", Start = TimeSpan.FromSeconds(1), End = TimeSpan.FromSeconds(2) }
        ];
        // The override is static, so it remains set after this test.
        BluRayAuthoringService.StagingRootOverrideForTests = Path.Combine(_root, "staging");

        var result = await new BluRayAuthoringService(locator, new DiscToolLocator()).AuthorAsync([item], new BluRayAuthoringOptions
        {
            OutputDirectory = Path.Combine(_root, "out"),
            DiscTitle = "Test BD",
            FullHd = false
        }, default);

        Assert.Equal(2, result.ChapterCount);
        Assert.True(File.Exists(result.IsoPath));
        var scan = await new DiscSourceImportService().ScanAsync(result.BluRayFolder!, AllTitles);
        var title = Assert.Single(scan.Titles);
        Assert.Equal(DiscSourceKind.BluRay, scan.Kind);
        Assert.InRange(title.Duration.TotalSeconds, 1.8, 2.3);
        Assert.Equal(2, title.Chapters.Count);
        Assert.InRange(title.Chapters[1].Start.TotalSeconds, 0.9, 1.1);
        Assert.Equal([("h264", 0x1011), ("ac3", 0x1100)], title.Tracks.Select(track => (track.Codec, track.StreamId ?? 0)));

        await using (var adapter = new DiscTitleMediaItemAdapter(locator, Path.Combine(_root, "work")))
        {
            var prepared = (await adapter.CreateMediaItemsAsync(DiscSourceSelection.CreateQueueItems(scan, [title.Id]))).Single();
            Assert.True(prepared.HasVideo && prepared.HasAudio);
            Assert.InRange(prepared.Duration.TotalSeconds, 1.5, 2.5);
        }
        // Disposing the adapter at the end of the using block must leave the work directory empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "work")));

        // A stream entry of type 3 (sub-path, PID) carries its PID one byte later than type 1 (PID).
        var playlist = Path.Combine(result.BluRayFolder!, "BDMV", "PLAYLIST", "00000.mpls");
        var bytes = File.ReadAllBytes(playlist);
        // Finds the first audio entry written as type 1 and overwrites it in place with the
        // five-byte type 3 form. The extra byte replaces the byte that follows, so the file length
        // does not change. If the pattern is missing, IndexOf returns -1 and CopyTo throws.
        var audioEntry = bytes.AsSpan().IndexOf(new byte[] { 9, 1, 0x11, 0x00 });
        new byte[] { 9, 3, 0, 0x11, 0x00 }.CopyTo(bytes, audioEntry);
        File.WriteAllBytes(playlist, bytes);
        var rescanned = await new DiscSourceImportService().ScanAsync(result.BluRayFolder!, AllTitles);
        Assert.Equal(0x1100, rescanned.Titles[0].AudioTracks.Single().StreamId);
    }

    [Fact]
    public async Task Scan_ReportsWhatIsWrongWithAFolder()
    {
        var import = new DiscSourceImportService();
        // Returns the error code of the DiscSourceException that the scan must throw; any other
        // outcome fails the test.
        async Task<DiscSourceErrorCode> CodeOf(string path) =>
            (await Assert.ThrowsAsync<DiscSourceException>(() => import.ScanAsync(path, AllTitles))).Code;
        string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

        Assert.Equal(DiscSourceErrorCode.SourceNotFound, await CodeOf(Path.Combine(_root, "absent")));
        Assert.Equal(DiscSourceErrorCode.UnsupportedLayout, await CodeOf(Folder("empty")));

        Folder("mixed", "VIDEO_TS");
        Folder("mixed", "BDMV");
        Assert.Equal(DiscSourceErrorCode.MixedLayouts, await CodeOf(Path.Combine(_root, "mixed")));

        Assert.Equal(DiscSourceErrorCode.MissingControlFile, await CodeOf(Folder("dvd", "VIDEO_TS")));

        var bdmv = Folder("bd", "BDMV");
        Folder("bd", "BDMV", "STREAM");
        // A BDMV tree without index.bdmv is reported as a missing control file.
        Assert.Equal(DiscSourceErrorCode.MissingControlFile, await CodeOf(Path.Combine(_root, "bd")));
        File.WriteAllBytes(Path.Combine(bdmv, "index.bdmv"), "INDX0200"u8.ToArray());
        // The index and playlist files now exist, but the playlist bytes after its header do not
        // form a valid playlist.
        File.WriteAllBytes(Path.Combine(Folder("bd", "BDMV", "PLAYLIST"), "00000.mpls"), [.. "MPLS0200"u8, 0, 0, 0, 40, 0, 0, 0, 30, 0, 0, 0, 0]);
        Assert.Equal(DiscSourceErrorCode.InvalidControlFile, await CodeOf(Path.Combine(_root, "bd")));

        Folder("bd", "AACS");
        // With an AACS folder present, the result is ProtectedSource even though the playlist is
        // still invalid.
        Assert.Equal(DiscSourceErrorCode.ProtectedSource, await CodeOf(Path.Combine(_root, "bd")));
    }

    [Fact]
    public async Task Authoring_RefusesADiscToolThatDoesNotMatchTheManifest()
    {
        var tools = new DiscToolLocator();
        var manifest = Path.Combine(tools.ToolDirectory, "TOOL-SHA256SUMS.txt");
        var original = File.ReadAllText(manifest);
        try
        {
            // Replaces the tsMuxeR.exe hash with 64 zeros and keeps every other manifest line.
            File.WriteAllText(manifest, string.Join('\n', original.Split('\n').Select(line =>
                line.EndsWith("tsMuxeR.exe", StringComparison.Ordinal) ? new string('0', 64) + "  tsMuxeR.exe" : line)));
            var options = new DiscAuthoringOptions { OutputDirectory = Path.Combine(_root, "out") };
            // No items are passed, and the test expects the InvalidDataException from the hash
            // mismatch.
            await Assert.ThrowsAsync<InvalidDataException>(() => new DiscAuthoringService(new FfmpegLocator(), tools).AuthorAsync([], options, default));
        }
        finally
        {
            // The manifest lives in the shared tool directory, so it is restored even if the
            // assertion fails.
            File.WriteAllText(manifest, original);
        }
    }

    /// <summary>A short test-pattern clip with a tone.</summary>
    private string MakeClip(string name, int seconds, int width, int height)
    {
        var path = Path.Combine(_root, name + ".mp4");
        // Only standard error is redirected; it is read to the end before WaitForExit, so a full
        // pipe cannot stall ffmpeg.
        var startInfo = new ProcessStartInfo(new FfmpegLocator().FfmpegPath) { RedirectStandardError = true };
        // Builds an H.264 test pattern at 24 frames per second and an AAC sine tone, with
        // -shortest capping the file at the shorter of the two.
        foreach (var argument in new[] { "-nostdin", "-v", "error", "-f", "lavfi", "-i", $"testsrc2=s={width}x{height}:r=24:d={seconds}",
                     "-f", "lavfi", "-i", $"sine=d={seconds}", "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", "-shortest", path })
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }
}
