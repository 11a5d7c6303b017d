using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>A private folder under the application's cache that is deleted with its contents on dispose.</summary>
public sealed class TemporaryMediaDirectory : IDisposable
{
    public TemporaryMediaDirectory(string purpose)
    {
        Path = System.IO.Path.Combine(AppDataPaths.UnderProduct("Cache", purpose), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public void Dispose()
    {
        try
        {
            if (Directory.Exists(Path)) Directory.Delete(Path, true);
        }
        catch
        {
            // A file still open by a player must not turn cleanup into a failure.
        }
    }
}
