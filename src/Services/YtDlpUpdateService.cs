/*
 * Picks the yt-dlp executable for downloads by comparing the version in the manifest beside the
 * bundled copy with the one beside an updated copy in the application data folder. Update checks
 * read the latest release from a GitHub releases feed. An install reads that feed again, takes the
 * expected hash from the release's sums file, streams the executable to a temporary file and
 * verifies it. It then moves the file over the updated copy and writes its manifest, so later
 * resolver calls can pick it up. A static lock allows one install at a time, and a lease keeps the
 * chosen file open so it cannot be overwritten while in use.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FreeVideoConverter.Services;

/// <summary>
/// Chooses the yt-dlp used for downloads (the bundled copy or a newer verified update in the
/// application data folder), checks the official nightly releases and installs verified updates.
/// </summary>
public sealed class YtDlpUpdateService
{
    private const string ReleaseFeedUrl = "https://api.github.com/repos/yt-dlp/yt-dlp-nightly-builds/releases/latest";
    private const string AssetName = "yt-dlp.exe";
    private const string SumsAssetName = "SHA2-256SUMS";
    private const string ManifestFileName = "yt-dlp.manifest.json";
    /// <summary>
    /// Static, so installs are serialized even across separate service instances.
    /// </summary>
    private static readonly SemaphoreSlim UpdateLock = new(1, 1);

    /// <summary>
    /// When set, this address replaces ReleaseFeedUrl for every feed read.
    /// </summary>
    internal static string? ReleaseFeedOverrideForTests { get; set; }

    private static string BundledPath => Path.Combine(AppContext.BaseDirectory, "Tools", AssetName);
    private static string UpdateDirectory => AppDataPaths.UnderProduct("Tools", "yt-dlp");

    /// <summary>The yt-dlp that new downloads use. Reads only the small manifests; runs no process.</summary>
    public YtDlpResolver GetResolver()
    {
        var bundled = ReadManifest(BundledPath, isBundled: true);
        var updated = ReadManifest(Path.Combine(UpdateDirectory, AssetName), isBundled: false);
        // Ordinal comparison of the version strings; a null bundled version sorts below any
        // non-null one, so an updated copy with a manifest wins then. With no manifest at all, the
        // bundled path is returned with no hash or version.
        return updated is not null && File.Exists(updated.Path)
            && string.CompareOrdinal(updated.Version, bundled?.Version) > 0
            ? updated
            : bundled ?? new YtDlpResolver(BundledPath, null, null, true);
    }

    /// <summary>Keeps the chosen yt-dlp open for reading so that an update cannot replace it while it runs.</summary>
    public Task<YtDlpResolverLease> AcquireResolverLeaseAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolver = GetResolver();
        if (!File.Exists(resolver.Path))
            throw new FileNotFoundException(
                LocalizationService.Current.Text("The online video component is missing. Reinstall the full application package."),
                resolver.Path);
        // FileShare.Read admits other readers but no writers, so the overwriting move in
        // UpdateAsync cannot replace the file while this stream is open; the stream is handed to
        // the lease.
        var file = new FileStream(resolver.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Task.FromResult(new YtDlpResolverLease(resolver, file));
    }

    /// <summary>Reads the latest nightly release and compares it with the installed version.</summary>
    public async Task<YtDlpReleaseInfo> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        var release = await ReadReleaseAsync(cancellationToken);
        // A missing installed version becomes empty, so any non-empty release tag counts as newer.
        var installed = GetResolver().Version ?? string.Empty;
        return new YtDlpReleaseInfo
        {
            InstalledVersion = installed,
            LatestVersion = release.Version,
            IsUpdateAvailable = string.CompareOrdinal(release.Version, installed) > 0,
            PublishedAt = release.PublishedAt,
            ReleaseUrl = release.ReleaseUrl,
            DownloadSize = release.Size
        };
    }

    /// <summary>
    /// Downloads the release's yt-dlp, verifies it against the release's SHA-256 sums and makes it the
    /// resolver for new downloads. A file whose hash does not match is refused and removed.
    /// </summary>
    public async Task<YtDlpResolver> UpdateAsync(YtDlpReleaseInfo release, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        await UpdateLock.WaitAsync(cancellationToken);
        try
        {
            // Read inside the lock, so the sums and download addresses used below come from this
            // read of the feed.
            var latest = await ReadReleaseAsync(cancellationToken);
            using var client = CreateClient();
            var sums = await client.GetStringAsync(latest.SumsUrl, cancellationToken);
            string? expected = null;
            foreach (var row in sums.Split('\n'))
            {
                // A sums row is a 64-character hex hash and a file name, the name optionally
                // prefixed with an asterisk; if several rows name the asset, the last one wins.
                var parts = row.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0].Length == 64 && parts[1].TrimStart('*') == AssetName) expected = parts[0];
            }
            if (expected is null)
                throw new InvalidDataException(LocalizationService.Current.Text("The yt-dlp release does not list a SHA-256 sum for {0}.", AssetName));

            Directory.CreateDirectory(UpdateDirectory);
            var target = Path.Combine(UpdateDirectory, AssetName);
            // A unique hidden name in the update folder, so a half-written download never sits at
            // the target path.
            var temporary = Path.Combine(UpdateDirectory, $".{AssetName}.{Guid.NewGuid():N}.tmp");
            try
            {
                using (var response = await client.GetAsync(latest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    // Content-Length first, the feed's asset size otherwise; when both are zero or
                    // missing, no progress is reported until the final 1.
                    var total = response.Content.Headers.ContentLength ?? latest.Size;
                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        received += read;
                        // Fraction from 0 to 1, for example 40960 of 81920 bytes gives 0.5; the
                        // cap holds it at 1 if more bytes arrive than announced.
                        if (total > 0) progress?.Report(Math.Min(1, received / (double)total));
                    }
                }
                // Checked after the streams are closed and before the file reaches the target
                // path; a mismatch throws, and the finally block deletes the temporary file.
                if (!ToolIntegrityVerifier.VerifyFile(temporary, expected))
                    throw new InvalidDataException(LocalizationService.Current.Text("The downloaded yt-dlp does not match the release's SHA-256 sum. The update was refused."));
                // Outside Windows the file also needs the owner's execute bit to run.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temporary, File.GetUnixFileMode(temporary) | UnixFileMode.UserExecute);
                File.Move(temporary, target, overwrite: true);
            }
            finally
            {
                // Acts on failure or cancellation; after a successful move the temporary name no
                // longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            var resolver = new YtDlpResolver(target, expected.ToLowerInvariant(), latest.Version, false);
            // GetResolver reads this manifest beside the updated copy; its version and lowercase
            // hash describe the file just moved in.
            File.WriteAllText(Path.Combine(UpdateDirectory, ManifestFileName),
                JsonSerializer.Serialize(new YtDlpManifest(resolver.Version!, resolver.Sha256!)));
            progress?.Report(1);
            return resolver;
        }
        finally
        {
            UpdateLock.Release();
        }
    }

    private static YtDlpResolver? ReadManifest(string toolPath, bool isBundled)
    {
        try
        {
            // The manifest sits in the same folder as the tool it describes.
            var path = Path.Combine(Path.GetDirectoryName(toolPath)!, ManifestFileName);
            if (!File.Exists(path)) return null;
            var manifest = JsonSerializer.Deserialize<YtDlpManifest>(File.ReadAllText(path));
            return manifest is null ? null : new YtDlpResolver(toolPath, manifest.Sha256, manifest.Version, isBundled);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static async Task<YtDlpRelease> ReadReleaseAsync(CancellationToken cancellationToken)
    {
        using var client = CreateClient();
        using var document = JsonDocument.Parse(
            await client.GetStringAsync(ReleaseFeedOverrideForTests ?? ReleaseFeedUrl, cancellationToken));
        var root = document.RootElement;
        string? downloadUrl = null, sumsUrl = null;
        long size = 0;
        // Only the executable and the sums file are kept, matched by exact name.
        foreach (var asset in root.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString();
            if (name == AssetName)
            {
                downloadUrl = asset.GetProperty("browser_download_url").GetString();
                size = asset.GetProperty("size").GetInt64();
            }
            else if (name == SumsAssetName)
                sumsUrl = asset.GetProperty("browser_download_url").GetString();
        }
        // Both are required, because an update cannot be verified without the sums file.
        if (downloadUrl is null || sumsUrl is null)
            throw new InvalidDataException(LocalizationService.Current.Text("The yt-dlp release does not contain {0} and its SHA-256 sums.", AssetName));
        // A missing or unparseable publish time becomes DateTimeOffset.MinValue, while tag_name
        // and html_url must exist or GetProperty throws.
        return new YtDlpRelease(
            root.GetProperty("tag_name").GetString() ?? string.Empty,
            root.TryGetProperty("published_at", out var published) && published.TryGetDateTimeOffset(out var date) ? date : DateTimeOffset.MinValue,
            root.GetProperty("html_url").GetString() ?? string.Empty,
            downloadUrl,
            sumsUrl,
            size);
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // GitHub's API rejects requests that carry no User-Agent header.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FreeVideoCutterJoiner/" + BrandingService.Current.AppVersion);
        return client;
    }

    /// <summary>
    /// Version and SHA-256 hex, serialized as JSON beside each copy of the tool.
    /// </summary>
    private sealed record YtDlpManifest(string Version, string Sha256);

    private sealed record YtDlpRelease(string Version, DateTimeOffset PublishedAt, string ReleaseUrl, string DownloadUrl, string SumsUrl, long Size);
}
