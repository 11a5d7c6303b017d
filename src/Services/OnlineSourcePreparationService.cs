using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Progress for one queue row. Speed and Eta are empty strings except while the source is
/// downloading.
/// </summary>
public sealed record OnlineSourcePreparationProgress(
    MediaItem Item,
    double Percent,
    string Speed,
    string Eta,
    string Message);

/// <summary>
/// Turns a queued online input into a local source: the queue row waits until Convert (or a disc, join or sample
/// job) needs it, then the video is downloaded, probed and the same row becomes an ordinary local file.
/// </summary>
public sealed class OnlineSourcePreparationService
{
    /// <summary>
    /// One client is shared by all thumbnail fetches. A fetch that takes longer than 30 seconds
    /// fails instead of stalling the row.
    /// </summary>
    private static readonly HttpClient ThumbnailClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly FfmpegLocator _ffmpeg;

    public event EventHandler<OnlineSourcePreparationProgress>? ProgressChanged;

    public OnlineSourcePreparationService(FfmpegLocator ffmpeg) => _ffmpeg = ffmpeg;

    /// <summary>A queue row for an online source that is not downloaded yet.</summary>
    public static MediaItem CreateMediaItem(OnlineInputSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Characters that are invalid in a file name become '_', so a title such as "a/b" gives
        // "a_b".
        var name = string.Concat(source.Title.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();
        // Missing metadata becomes zero. One video or audio track is assumed per flag until the
        // downloaded file is probed.
        var item = new MediaItem
        {
            OnlineSource = source,
            Title = source.Title,
            // Absolute like every queued path (projects require it); the file appears when the source is downloaded.
            FilePath = Path.Combine(SourceDirectory(source), string.IsNullOrWhiteSpace(name) ? "source" : name.Length > 100 ? name[..100] : name),
            Duration = TimeSpan.FromSeconds(source.DurationSeconds ?? 0),
            Width = source.Width ?? 0,
            Height = source.Height ?? 0,
            FrameRate = source.Fps ?? 0,
            VideoCodec = source.HasVideo ? source.VideoCodec : null,
            HasVideo = source.HasVideo,
            HasAudio = source.HasAudio,
            VideoTrackCount = source.HasVideo ? 1 : 0,
            AudioTrackCount = source.HasAudio ? 1 : 0
        };
        item.SetLocalizedStatus("Waiting to download");
        return item;
    }

    /// <summary>The cached thumbnail of an online row, downloaded from its https address; null when it has none.</summary>
    public async Task<string?> LoadThumbnailAsync(MediaItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only absolute https addresses are fetched. Anything else, including a null address,
        // yields no thumbnail.
        if (!Uri.TryCreate(item.OnlineSource?.ThumbnailUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;
        var directory = AppDataPaths.UnderProduct("Thumbnails", "Online");
        var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        // Any extension other than .png, .webp or .jpeg, including no extension, is stored as
        // .jpg.
        if (extension is not (".png" or ".webp" or ".jpeg")) extension = ".jpg";
        // The file name is the SHA-256 of the absolute address. The same address reuses the cached
        // file, which is never fetched again once it exists.
        var path = Path.Combine(directory, Hash(uri.AbsoluteUri) + extension);
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(directory);
        var bytes = await ThumbnailClient.GetByteArrayAsync(uri, cancellationToken);
        // The image is written to a uniquely named temporary file and then moved into place. A
        // half-written image is never left at the cached path, and two concurrent loads never
        // write the same file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    /// <summary>Downloads and probes an online row that has no local file yet; other rows are left as they are.</summary>
    public async Task PrepareAsync(MediaItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Local rows, and online rows that already have their file, return without reporting
        // anything.
        if (!item.IsOnlineSource || !item.NeedsOnlineDownload) return;
        var source = item.OnlineSource!;
        Report(item, 0, string.Empty, string.Empty, "Checking online input");
        var online = new OnlineMediaService(_ffmpeg);
        // The handler is attached before the download starts, so every progress event is forwarded
        // with this row attached.
        online.ProgressChanged += (_, progress) =>
            Report(item, progress.Percent, progress.Speed, progress.Eta, "Downloading source video");
        var result = await online.DownloadSourceAsync(
            source.Url, false, SourceDirectory(source), source.DownloadOptions, cancellationToken);

        Report(item, 100, string.Empty, string.Empty, "Reading source media…");
        // Only the first downloaded file becomes the row's source.
        var probed = await new MediaProbeService(_ffmpeg).ProbeAsync(result.Files[0], cancellationToken);
        item.ApplyPreparedSource(probed);
        Report(item, 100, string.Empty, string.Empty, "Input source ready");
    }

    private void Report(MediaItem item, double percent, string speed, string eta, string message) =>
        ProgressChanged?.Invoke(this, new OnlineSourcePreparationProgress(item, percent, speed, eta, message));

    /// <summary>
    /// The first 32 hex characters (128 bits) of the identity's hash name the folder, so one source
    /// always downloads into the same place.
    /// </summary>
    private static string SourceDirectory(OnlineInputSource source) =>
        AppDataPaths.UnderProduct("OnlineSources", Hash(source.SourceIdentity)[..32]);

    /// <summary>
    /// Lowercase hex; a SHA-256 hash gives 64 characters.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
