using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>Locates the packaged media engine: ffmpeg and ffprobe in one folder, so yt-dlp can be pointed at both.</summary>
public sealed class FfmpegLocator
{
    /// <summary>Tool directory packaged with the application.</summary>
    public string ToolDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Tools");
    public string FfmpegPath => Path.Combine(ToolDirectory, "ffmpeg.exe");
    public string FfprobePath => Path.Combine(ToolDirectory, "ffprobe.exe");

    /// <summary>Throws when ffmpeg or ffprobe is missing from the installation.</summary>
    public void EnsureAvailable()
    {
        foreach (var path in new[] { FfmpegPath, FfprobePath })
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(LocalizationService.Current.Text("The media engine could not be initialized. Reinstall the application and try again."), path);
        }
    }
}
