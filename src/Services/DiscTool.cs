/*
 * Resolves the disc-authoring executables under the application's Tools/Disc folder and checks
 * them against a SHA-256 manifest. EnsureAvailable reads TOOL-SHA256SUMS.txt row by row, hashes
 * each named file and compares it with the listed digest. It throws on a missing manifest, a
 * malformed row, a missing file or a mismatch.
 */
using System.IO;
using System.Security.Cryptography;
namespace FreeVideoConverter.Services;

/// <summary>Locates and verifies the packaged disc-authoring tools.</summary>
public sealed class DiscToolLocator
{
    /// <summary>Tool directory packaged with the application.</summary>
    public string ToolDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Tools", "Disc");
    public string DvdAuthorPath => Path.Combine(ToolDirectory, "dvdauthor.exe");
    public string SpumuxPath => Path.Combine(ToolDirectory, "spumux.exe");
    public string MkIsoFsPath => Path.Combine(ToolDirectory, "mkisofs.exe");
    public string TsMuxerPath => Path.Combine(ToolDirectory, "tsMuxeR.exe");

    /// <summary>Verifies that every listed disc-authoring executable is present and matches its SHA-256 hash.</summary>
    public void EnsureAvailable()
    {
        string manifest = Path.Combine(ToolDirectory, "TOOL-SHA256SUMS.txt");
        if (!File.Exists(manifest))
            throw new FileNotFoundException(LocalizationService.Current.Text("DVD authoring components are missing. Reinstall the application."), manifest);
        foreach (string row in File.ReadLines(manifest))
        {
            // Blank rows and rows starting with '#' are skipped, so the manifest can carry
            // comments.
            string value = row.Trim(); if (value.Length == 0 || value.StartsWith('#')) continue;
            string[] parts = value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // A row must be exactly a 64-character digest and a bare file name. Comparing against
            // Path.GetFileName rejects names containing a directory separator, and a name with
            // spaces splits into more than two parts and also fails.
            if (parts.Length != 2 || parts[0].Length != 64 || parts[1] != Path.GetFileName(parts[1]))
                throw new InvalidDataException(LocalizationService.Current.Text("DVD authoring component verification failed."));
            string path = Path.Combine(ToolDirectory, parts[1]);
            if (!File.Exists(path)) throw new FileNotFoundException(LocalizationService.Current.Text("DVD authoring components are missing. Reinstall the application."), path);
            using var stream = File.OpenRead(path);
            // Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison
            // below.
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(parts[0], StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(LocalizationService.Current.Text("DVD authoring component verification failed."));
        }
    }
}
