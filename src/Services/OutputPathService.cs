using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>Chooses output names that never replace an existing file.</summary>
public static class OutputPathService
{
    /// <summary>An unused path in <paramref name="directory"/> for a display name such as a title or "Joined video".</summary>
    public static string CreateAvailableNamedPath(string directory, string baseName, string extension)
    {
        var invalid = Path.GetInvalidFileNameChars();
        string clean = new string(baseName.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim().TrimEnd('.');
        return CreateAvailablePath(directory, clean.Length == 0 ? "Output" : clean, extension);
    }

    /// <summary>Returns "name.ext", or "name (2).ext" and so on when the name is taken.</summary>
    public static string CreateAvailablePath(string directory, string fileNameWithoutExtension, string extension)
    {
        string candidate = Path.Combine(directory, fileNameWithoutExtension + extension);
        for (int number = 2; File.Exists(candidate) || Directory.Exists(candidate); number++)
        {
            candidate = Path.Combine(directory, $"{fileNameWithoutExtension} ({number}){extension}");
        }
        return Path.GetFullPath(candidate);
    }

    /// <summary>A unique sibling of <paramref name="finalPath"/> that keeps its extension, so ffmpeg picks the same muxer.</summary>
    public static string CreateTemporaryPath(string finalPath)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(finalPath))!;
        return Path.Combine(directory,
            $".{Path.GetFileNameWithoutExtension(finalPath)}.{Guid.NewGuid():N}.partial{Path.GetExtension(finalPath)}");
    }
}
