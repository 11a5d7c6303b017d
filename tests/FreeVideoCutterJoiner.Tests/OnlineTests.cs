/*
 * Exercises the online-source services against a local HttpListener site held in a class fixture
 * that all OnlineTests share. The fixture's constructor generates a clip and a tone with ffmpeg,
 * keeps their bytes in memory and serves them beside a page and a fake yt-dlp release feed;
 * /slow.html is never answered. The tests cover format lookup, preparing a queued URL into a local
 * file and converting it, reading a page as a playlist, cancelling a lookup, failure logs with the
 * query removed, recovery of leftover download folders, and refusing an update whose checksum does
 * not match.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>A web site on 127.0.0.1: a generated clip, a page with two videos and an audio-only link, and a yt-dlp release feed.</summary>
public sealed class OnlineTestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by request path without its leading slash; any path not in the map gets 404.
    /// </summary>
    private readonly Dictionary<string, (string Type, byte[] Body)> _files = new();

    public OnlineTestServer()
    {
        var folder = Directory.CreateTempSubdirectory("fvc-online-").FullName;
        var clip = Path.Combine(folder, "clip.mp4");
        // -t 2 bounds both lavfi sources, which are endless by default, giving a 2 s, 10 fps clip
        // with sound.
        using (var ffmpeg = Process.Start(new FfmpegLocator().FfmpegPath,
                   ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10", "-f", "lavfi", "-i", "sine",
                    "-t", "2", "-pix_fmt", "yuv420p", clip]))
            ffmpeg.WaitForExit();
        var tone = Path.Combine(folder, "tone.m4a");
        using (var ffmpeg = Process.Start(new FfmpegLocator().FfmpegPath, ["-v", "error", "-f", "lavfi", "-i", "sine", "-t", "2", tone]))
            ffmpeg.WaitForExit();
        var video = File.ReadAllBytes(clip);
        var audio = File.ReadAllBytes(tone);
        // The bytes are already in memory, so the generated files are not needed while serving.
        Directory.Delete(folder, true);

        // Port 0 lets the OS pick a free port. The listener is stopped again at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _files["clip.mp4"] = ("video/mp4", video);
        // Same bytes under a second name, so the page links two distinct video URLs.
        _files["clip2.mp4"] = ("video/mp4", video);
        _files["tone.m4a"] = ("audio/mp4", audio);
        // Order is video, audio, video. The playlist test expects the two videos as sources and
        // the audio link counted as unavailable, 1 of 3.
        _files["page.html"] = ("text/html", Encoding.UTF8.GetBytes(
            "<html><body><video src=\"clip.mp4\"></video><audio src=\"tone.m4a\"></audio><video src=\"clip2.mp4\"></video></body></html>"));
        var update = Encoding.UTF8.GetBytes("#!/bin/sh\necho 2099.01.01\n");
        _files["yt-dlp.exe"] = ("application/octet-stream", update);
        // The sums list a hash of other bytes: an update that must be refused.
        _files["SHA2-256SUMS"] = ("text/plain", Encoding.UTF8.GetBytes(
            Convert.ToHexString(SHA256.HashData("tampered"u8)).ToLowerInvariant() + "  yt-dlp.exe\n"));
        // The $$ raw string interpolates with {{ }}, so single braces stay literal JSON. The
        // assets point back at this server, and the update asset's size matches the served body.
        _files["releases/latest"] = ("application/json", Encoding.UTF8.GetBytes($$"""
            {"tag_name":"2099.01.01","published_at":"2099-01-01T00:00:00Z","html_url":"{{Root}}release",
             "assets":[{"name":"yt-dlp.exe","size":{{update.Length}},"browser_download_url":"{{Root}}yt-dlp.exe"},
                       {"name":"SHA2-256SUMS","size":90,"browser_download_url":"{{Root}}SHA2-256SUMS"}]}
            """));
        // HttpListener prefixes must end with a slash, which Root does.
        _listener.Prefixes.Add(Root);
        _listener.Start();
        // Requests are served in the background for the fixture's lifetime.
        _ = Task.Run(ServeAsync);
    }

    public string Root { get; }

    /// <summary>
    /// Handles one request at a time. GetContextAsync throws once the listener is closed, which
    /// ends the loop.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // The context is neither answered nor disposed, so the client waits until its own
            // cancellation fires.
            if (context.Request.Url!.AbsolutePath == "/slow.html") continue; // never answered: a lookup that hangs
            // Disposing the response sends it. This is why the 404 branch can just continue.
            using var response = context.Response;
            if (!_files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var file))
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentType = file.Type;
            // HEAD requests get the content length with no body.
            response.ContentLength64 = file.Body.Length;
            try
            {
                // Writes the body only for requests other than HEAD.
                if (context.Request.HttpMethod != "HEAD") await response.OutputStream.WriteAsync(file.Body);
            }
            catch (HttpListenerException)
            {
                // The client stopped reading.
            }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// xUnit creates the fixture once and passes it to every test in this class.
/// </summary>
public sealed class OnlineTests(OnlineTestServer server) : IClassFixture<OnlineTestServer>
{
    private static readonly FfmpegLocator Locator = new();

    /// <summary>
    /// A direct file URL yields one combined audio and video format with codec "unknown", and its
    /// id is the file name without extension. The queued item must then download, probe and convert
    /// in place.
    /// </summary>
    [Fact]
    public async Task QueuedUrl_ReadsFormatsThenDownloadsAndProbesIntoTheSameItemWhichConverts()
    {
        var media = await new OnlineFormatService().GetAvailableFormatsAsync(server.Root + "clip.mp4", false, CancellationToken.None);

        Assert.Equal("clip", media.Id);
        Assert.Equal(server.Root + "clip.mp4", media.Url);
        var format = Assert.Single(media.Formats);
        Assert.True(format.HasVideo && format.HasAudio);
        Assert.Equal("unknown", format.VideoCodec);
        var source = OnlineInputSelection.CreateSource(media, format, OnlineInputSelection.SelectAudio(media, format, false), false);
        // Before download the item has a fully qualified FilePath and the same SourceIdentity as
        // the source.
        var item = OnlineSourcePreparationService.CreateMediaItem(source);
        Assert.True(item.NeedsOnlineDownload);
        Assert.True(Path.IsPathFullyQualified(item.FilePath));
        Assert.Equal(source.SourceIdentity, item.SourceIdentity);

        var preparation = new OnlineSourcePreparationService(Locator);
        var messages = new List<string>();
        var output = Directory.CreateTempSubdirectory("fvc-online-out-").FullName;
        // Progress may arrive on other threads, so the list is locked on each add.
        preparation.ProgressChanged += (_, progress) => { lock (messages) messages.Add(progress.Message); };
        try
        {
            await preparation.PrepareAsync(item, CancellationToken.None);

            Assert.True(item.HasPreparedLocalSource);
            Assert.Equal(".mp4", Path.GetExtension(item.FilePath));
            Assert.Equal(160, item.Width);
            Assert.True(item.HasAudio);
            Assert.InRange(item.Duration.TotalSeconds, 1.5, 2.5);
            Assert.Contains("Downloading source video", messages);
            // The final progress message marks the prepared source.
            Assert.Equal("Input source ready", messages[^1]);

            var settings = new ConversionSettings { Preset = PresetCatalog.All[0], OutputDirectory = output, UseHardwareAcceleration = false };
            var result = Assert.Single(await new ConversionService(Locator).ConvertBatchAsync([item], settings, HardwareCapabilities.None, CancellationToken.None));
            Assert.True(result.Success, result.Error);
            Assert.True(File.Exists(result.OutputPath));
        }
        finally
        {
            // The prepared file's folder is the download folder, removed together with the
            // conversion output.
            Directory.Delete(Path.GetDirectoryName(item.FilePath)!, true);
            Directory.Delete(output, true);
        }
    }

    /// <summary>
    /// The page's preview id is "page-1". The build keeps the two video URLs in page order and
    /// counts the audio-only link as unavailable.
    /// </summary>
    [Fact]
    public async Task PageWithTwoVideosAndAnAudioLink_ReadsAsAPlaylistOfTwoAndOneUnavailable()
    {
        var page = server.Root + "page.html";

        var preview = await new OnlineFormatService().GetAvailableFormatsAsync(page, true, CancellationToken.None);
        var build = await OnlineInputSelection.GetPlaylistSourcesAsync(page, new OnlineSourceQualitySnapshot(false), CancellationToken.None);

        Assert.Equal("page-1", preview.Id);
        Assert.Equal([server.Root + "clip.mp4", server.Root + "clip2.mp4"], build.Sources.Select(source => source.Url));
        Assert.Equal((1, 3), (build.UnavailableItems, build.TotalItems));
        Assert.All(build.Sources, source => Assert.True(source.HasVideo && source.HasAudio));
    }

    [Fact]
    public async Task LinkLookup_StopsWhenCancelled()
    {
        // The lookup hangs on /slow.html, so only the 3 s token can end it. The 12 s bound allows
        // for slow shutdown of the lookup.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var watch = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => OnlineInputSelection.GetPlaylistSourcesAsync(
            server.Root + "slow.html", new OnlineSourceQualitySnapshot(false), cancellation.Token));

        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 12);
    }

    /// <summary>
    /// A 404 makes both format lookup and download preparation throw OnlineDownloadException, whose
    /// log names the input without the query token and is also written to DiagnosticLogPath.
    /// </summary>
    [Fact]
    public async Task UrlThatServesNothing_FailsWithARedactedPersistedLog()
    {
        var url = server.Root + "missing.mp4?token=secret";
        var item = OnlineSourcePreparationService.CreateMediaItem(new OnlineInputSource
        {
            Url = url,
            Title = "missing",
            DownloadOptions = new OnlineDownloadOptions { VideoFormatId = "mp4", VideoFormatIncludesAudio = true }
        });

        var formats = await Assert.ThrowsAsync<OnlineDownloadException>(() =>
            new OnlineFormatService().GetAvailableFormatsAsync(url, false, CancellationToken.None));
        var download = await Assert.ThrowsAsync<OnlineDownloadException>(() =>
            new OnlineSourcePreparationService(Locator).PrepareAsync(item, CancellationToken.None));

        foreach (var failure in new[] { formats, download })
        {
            Assert.Contains("404", failure.Message);
            // Only the scheme, host and port are checked, because the query part of the URL is
            // expected to be removed.
            Assert.Contains("Input: " + server.Root.TrimEnd('/'), failure.DiagnosticLog);
            Assert.DoesNotContain("secret", failure.DiagnosticLog);
            Assert.Equal(failure.DiagnosticLog, File.ReadAllText(failure.DiagnosticLogPath));
            File.Delete(failure.DiagnosticLogPath);
        }
        // A failed preparation leaves the item still waiting for download.
        Assert.True(item.NeedsOnlineDownload);
    }

    /// <summary>
    /// Recovery deletes a leftover download folder holding a .part file and leaves no journal. A
    /// journal whose JobId climbs out with ../ is renamed aside as .rejected-* instead of being
    /// acted on.
    /// </summary>
    [Fact]
    public async Task RecoverPendingCleanup_RemovesALeftoverDownloadFolderAndSetsADamagedJournalAside()
    {
        var leftover = OnlineMediaService.CreateOwnedCleanupDirectoryForTest();
        File.WriteAllText(Path.Combine(leftover, "source [clip] [mp4].mp4.part"), "partial");

        await new OnlineMediaService(Locator).RecoverPendingCleanupAsync();

        Assert.False(Directory.Exists(leftover));
        var journal = OnlineMediaService.CleanupJournalPathForTest;
        Assert.False(File.Exists(journal));

        File.WriteAllText(journal, "[{\"JobId\":\"../../elsewhere\",\"Nonce\":\"x\"}]");
        await new OnlineMediaService(Locator).RecoverPendingCleanupAsync();

        Assert.False(File.Exists(journal));
        var rejected = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(journal)!, Path.GetFileName(journal) + ".rejected-*"));
        File.Delete(rejected);
    }

    [Fact]
    public async Task UpdateCheck_ReportsTheNewerReleaseAndRefusesAnUpdateThatFailsItsSums()
    {
        // The override is static and shared, so finally resets it for other tests.
        YtDlpUpdateService.ReleaseFeedOverrideForTests = server.Root + "releases/latest";
        try
        {
            var updates = new YtDlpUpdateService();
            var release = await updates.CheckForUpdateAsync(CancellationToken.None);

            Assert.True(release.IsUpdateAvailable);
            // InstalledVersion comes from the current resolver and LatestVersion from the feed's
            // tag.
            Assert.Equal((updates.GetResolver().Version, "2099.01.01"), (release.InstalledVersion, release.LatestVersion));
            // The served SHA2-256SUMS does not match the served binary, so UpdateAsync must throw.
            await Assert.ThrowsAsync<InvalidDataException>(() => updates.UpdateAsync(release, null, CancellationToken.None));
            var resolver = updates.GetResolver();
            Assert.True(resolver.IsBundled);
            // After the refusal the resolver still points at the bundled tool, whose file matches
            // its recorded hash.
            Assert.True(ToolIntegrityVerifier.VerifyFile(resolver.Path, resolver.Sha256));
        }
        finally
        {
            YtDlpUpdateService.ReleaseFeedOverrideForTests = null;
        }
    }
}
