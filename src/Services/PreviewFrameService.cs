using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>
/// Makes the still frame the editor shows while scrubbing when the player is not ready. Frames are cached per
/// source and millisecond; a cancelled request ends its ffmpeg process.
/// </summary>
public sealed class PreviewFrameService
{
    private readonly FfmpegLocator _locator;

    public PreviewFrameService(FfmpegLocator locator)
    {
        _locator = locator;
    }

    /// <summary>Returns the absolute path of a JPEG of the frame at <paramref name="position"/>, or of the last frame past the end.</summary>
    public async Task<string> ExtractAsync(string sourcePath, TimeSpan position, CancellationToken cancellationToken)
    {
        if (!File.Exists(_locator.FfmpegPath))
            throw new FileNotFoundException(LocalizationService.Current.Text("The preview engine could not be started. Reinstall the application and try again."), _locator.FfmpegPath);
        var directory = AppDataPaths.UnderProduct("Cache", "PreviewFrames");
        var milliseconds = (long)Math.Max(0, position.TotalMilliseconds);
        var path = Path.Combine(directory, $"{PreviewProxyService.CacheKey(sourcePath)}-{milliseconds}.jpg");
        if (File.Exists(path)) return path;

        Directory.CreateDirectory(directory);
        var staging = Path.Combine(directory, $".{Guid.NewGuid():N}.partial.jpg");
        try
        {
            var seek = (milliseconds / 1000d).ToString("0.###", CultureInfo.InvariantCulture);
            await RunAsync(["-ss", seek, "-i", sourcePath, "-frames:v", "1"], staging, cancellationToken);
            // A position at the very end has no frame of its own: show the last one.
            if (!File.Exists(staging)) await RunAsync(["-sseof", "-1", "-i", sourcePath, "-update", "1"], staging, cancellationToken);
            if (!File.Exists(staging)) throw new InvalidDataException("The media engine did not create the requested frame.");
            File.Move(staging, path, overwrite: true);
            return path;
        }
        finally
        {
            try { if (File.Exists(staging)) File.Delete(staging); }
            catch { }
        }
    }

    private Task RunAsync(string[] input, string output, CancellationToken cancellationToken) =>
        MediaEngineProcess.RunAsync(_locator.FfmpegPath,
            ["-hide_banner", "-nostdin", "-v", "error", .. input, "-map", "0:v:0", "-vf", "scale='trunc(min(960,iw)/2)*2':-2", "-q:v", "4", "-y", output],
            null, cancellationToken);
}
