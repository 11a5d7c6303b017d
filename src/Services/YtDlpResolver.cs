using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Services;

/// <summary>Immutable description of the yt-dlp executable chosen for downloads.</summary>
public sealed record YtDlpResolver(string Path, string? Sha256, string? Version, bool IsBundled);

/// <summary>Result of a yt-dlp release check.</summary>
public sealed record YtDlpReleaseInfo
{
    public required string InstalledVersion { get; init; }
    public required string LatestVersion { get; init; }
    public required bool IsUpdateAvailable { get; init; }
    public required DateTimeOffset PublishedAt { get; init; }
    public required string ReleaseUrl { get; init; }
    public required long DownloadSize { get; init; }
}

/// <summary>Keeps a file stream open for the chosen yt-dlp until disposed.</summary>
public sealed class YtDlpResolverLease : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Owned by the lease and closed on dispose.
    /// </summary>
    private FileStream? _file;

    internal YtDlpResolverLease(YtDlpResolver resolver, FileStream file)
    {
        Resolver = resolver;
        _file = file;
    }

    public YtDlpResolver Resolver { get; }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent, even across threads: only the first call gets the
        // stream.
        Interlocked.Exchange(ref _file, null)?.Dispose();
    }

    /// <summary>
    /// Nothing here awaits, so this runs the synchronous Dispose.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
