using System.IO;
using System.Security.Cryptography;
namespace FreeVideoConverter.Services;

/// <summary>Checks a bundled or downloaded tool against its known SHA-256 hash.</summary>
public static class ToolIntegrityVerifier
{
    /// <summary>True when the file exists and its SHA-256 hash equals <paramref name="expectedSha256"/>.</summary>
    public static bool VerifyFile(string path, string? expectedSha256)
    {
        // A blank expected hash counts as a failure, never as a pass.
        if (string.IsNullOrWhiteSpace(expectedSha256) || !File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        // ToHexString returns uppercase, so the comparison ignores case and trims the expected
        // value.
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        return actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
