using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>The file the editor's player opens: the source itself or a proxy made for it. <see cref="Description"/> is an English text.</summary>
public sealed record PreviewSource(string FilePath, bool IsProxy, string Description);

/// <summary>Progress of preview preparation; <see cref="Message"/> is an English text, <see cref="Percent"/> runs from 0 to 100.</summary>
public sealed record PreviewPreparationProgress(string Message, double Percent, bool IsIndeterminate);

/// <summary>
/// Decides whether WPF's MediaElement (Media Foundation) can play a source. When it cannot, or when asked to,
/// it transcodes a light H.264/AAC MP4 proxy into the application's cache and reuses it for the same file.
/// </summary>
public sealed class PreviewProxyService
{
    private static readonly HashSet<string> Mp4Containers = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".m4v", ".mov" };
    private static readonly HashSet<string> WindowsMediaContainers = new(StringComparer.OrdinalIgnoreCase) { ".wmv", ".asf" };
    private static readonly HashSet<string> PlayableAudioCodecs = new(StringComparer.OrdinalIgnoreCase) { "aac", "mp3", "ac3", "eac3", "alac", "wmav1", "wmav2", "wmapro" };

    private readonly FfmpegLocator _locator;

    public PreviewProxyService(FfmpegLocator locator)
    {
        _locator = locator;
    }

    public async Task<PreviewSource> PrepareAsync(MediaItem item, IProgress<PreviewPreparationProgress> progress, CancellationToken cancellationToken, bool forceProxy)
    {
        progress.Report(new PreviewPreparationProgress("Checking preview compatibility", 0, true));
        if (!forceProxy && CanPlayOriginal(item)) return new PreviewSource(item.FilePath, false, "Preview");

        if (!File.Exists(_locator.FfmpegPath))
            throw new FileNotFoundException(LocalizationService.Current.Text("The preview engine could not be started. Reinstall the application and try again."), _locator.FfmpegPath);
        var directory = AppDataPaths.UnderProduct("Cache", "Previews");
        var proxy = Path.Combine(directory, CacheKey(item.FilePath) + ".mp4");
        if (File.Exists(proxy)) return new PreviewSource(proxy, true, "Optimized preview");

        Directory.CreateDirectory(directory);
        var staging = Path.Combine(directory, $".{Guid.NewGuid():N}.partial.mp4");
        var duration = item.Duration.TotalSeconds;
        progress.Report(new PreviewPreparationProgress("Optimizing preview for smooth playback", 0, duration <= 0));
        try
        {
            await MediaEngineProcess.RunAsync(_locator.FfmpegPath,
                [
                    "-hide_banner", "-nostdin", "-v", "error", "-i", item.FilePath, "-map", "0:v:0", "-map", "0:a:0?", "-sn", "-dn",
                    "-vf", "scale='trunc(min(1280,iw)/2)*2':-2,format=yuv420p", "-c:v", "libx264", "-preset", "veryfast", "-crf", "26",
                    "-c:a", "aac", "-b:a", "128k", "-ac", "2", "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", staging
                ],
                line =>
                {
                    if (duration > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                        && long.TryParse(line[12..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds))
                    {
                        progress.Report(new PreviewPreparationProgress("Optimizing preview for smooth playback",
                            Math.Clamp(microseconds / 10_000d / duration, 0, 99), false));
                    }
                },
                cancellationToken);
            File.Move(staging, proxy, overwrite: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(LocalizationService.Current.Text("A smooth preview could not be created. Still-frame preview will be used."), ex);
        }
        finally
        {
            try { if (File.Exists(staging)) File.Delete(staging); }
            catch { }
        }
        progress.Report(new PreviewPreparationProgress("Optimizing preview for smooth playback", 100, false));
        return new PreviewSource(proxy, true, "Optimized preview");
    }

    /// <summary>H.264 or MPEG-4 video in MP4/MOV, or Windows Media video in WMV/ASF, 8-bit 4:2:0 up to 4096 pixels wide, with audio Media Foundation decodes.</summary>
    private static bool CanPlayOriginal(MediaItem item)
    {
        var extension = Path.GetExtension(item.FilePath);
        var codec = item.VideoCodec?.ToLowerInvariant();
        var container = codec is "h264" or "mpeg4" ? Mp4Containers.Contains(extension)
            : codec is "wmv1" or "wmv2" or "wmv3" or "vc1" && WindowsMediaContainers.Contains(extension);
        return container
            && item.PixelFormat is null or "yuv420p" or "yuvj420p"
            && item.Width <= 4096
            && item.AudioTracks.All(track => PlayableAudioCodecs.Contains(track.Codec) || track.Codec.StartsWith("pcm_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A name for cached previews of one version of a file: its path, size and modification time.</summary>
    internal static string CacheKey(string path)
    {
        var info = new FileInfo(Path.GetFullPath(path));
        var identity = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..24].ToLowerInvariant();
    }
}
