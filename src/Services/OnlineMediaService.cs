/*
 * Downloads online media by running a bundled command-line resolver as a child process, then works
 * out which files in the destination it produced. DownloadCoreAsync normalizes the URL, checks the
 * resolver and the optional script runtime against SHA-256 hashes, and builds the argument list.
 * It then parses marker-prefixed lines from both output streams into file paths, media IDs,
 * progress events and a bounded diagnostic tail. Each download runs in its own temporary directory
 * under application data, tagged with a JSON ownership marker and recorded in a journal that every
 * instance shares under a static lock. The directory is deleted afterwards and unregistered only
 * when deletion succeeds, so leftovers can be retried at startup or on request. Failures become
 * OnlineDownloadException with a redacted diagnostic log, which is also written to disk when
 * possible.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed partial class OnlineMediaService
{
    /// <summary>
    /// Supplies the ffmpeg path; only its directory is passed to the resolver as the ffmpeg
    /// location.
    /// </summary>
    private readonly FfmpegLocator _ffmpeg;
    /// <summary>
    /// The running resolver process, or null. It is read and written only under _processLock, so
    /// CancelActive can kill it from another thread.
    /// </summary>
    private Process? _activeProcess;
    /// <summary>
    /// Name of the JSON ownership marker written into every temporary job directory. Both
    /// IsSafeCleanupEntry and the tree-deletion routine look for it by this exact name.
    /// </summary>
    private const string CleanupMarkerFileName = ".fvc-online-import-owner.json";
    /// <summary>
    /// Product tag stored in the marker; IsSafeCleanupEntry rejects any marker whose product
    /// differs.
    /// </summary>
    private const string CleanupProductName = "FreeVideoCutterJoiner.OnlineImport";
    /// <summary>
    /// Schema version stored in the marker; a marker with any other version fails ownership
    /// validation.
    /// </summary>
    private const int CleanupSchemaVersion = 1;
    /// <summary>
    /// WriteJournalUnsafe throws InvalidDataException rather than write more entries than this.
    /// </summary>
    private const int MaximumJournalEntries = 1000;
    /// <summary>
    /// Byte cap on the serialized journal, checked after serialization and before anything reaches
    /// disk.
    /// </summary>
    private const long MaximumJournalBytes = 1024 * 1024;

    /// <summary>
    /// Reset to null when a download starts, then set by that download's finally block or by
    /// RetryCleanupAsync.
    /// </summary>
    public OnlineCleanupResult? LastCleanupResult { get; private set; }

    /// <summary>
    /// Raised once at start, once on success, and from the output reader callbacks while outputLock
    /// is held, so handlers run on the reader's thread.
    /// </summary>
    public event EventHandler<OnlineDownloadProgress>? ProgressChanged;

    /// <summary>
    /// Guards only _activeProcess; output parsing uses a separate per-download lock.
    /// </summary>
    private readonly object _processLock = new();
    /// <summary>
    /// Static so that reads and writes of the shared journal file are serialized across all
    /// instances in the process.
    /// </summary>
    private static readonly object JournalLock = new();
    private static readonly JsonSerializerOptions CleanupJson = new() { WriteIndented = true };

    public OnlineMediaService(FfmpegLocator ffmpeg) => _ffmpeg = ffmpeg;

    /// <summary>
    /// Runs journal-driven cleanup of leftover job directories. Only IO and access errors are
    /// swallowed; any other exception reaches the caller.
    /// </summary>
    public async Task RecoverPendingCleanupAsync()
    {
        try
        {
            await RecoverKnownOrphansAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Startup must not fail because an interrupted cleanup is still locked.
            // The owned-entry journal will retry on the next launch or user request.
        }
    }

    public static string NormalizeUrl(string? value)
    {
        // Null or blank input gives an empty string, which Uri.TryCreate in DownloadCoreAsync then
        // rejects.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Removes zero-width space, zero-width joiners and BOM characters, which copied text can
        // carry invisibly and which would otherwise end up in the URL.
        var trimmed = value.Trim()
            .Replace("\u200B", string.Empty, StringComparison.Ordinal)
            .Replace("\u200C", string.Empty, StringComparison.Ordinal)
            .Replace("\u200D", string.Empty, StringComparison.Ordinal)
            .Replace("\uFEFF", string.Empty, StringComparison.Ordinal);
        // The Markdown link form is tried first, so the link target is used instead of the label
        // text.
        var markdown = Regex.Match(
            trimmed,
            @"\[[^\]]*\]\((https?://[^)\s]+)\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var candidate = markdown.Success
            ? markdown.Groups[1]
            : Regex.Match(trimmed, @"https?://[^\s<>\""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Strips wrapping quotes and angle brackets left around the match or the raw text.
        var result = (candidate.Success ? candidate.Value : trimmed).Trim('"', '\'', '<', '>');
        while (result.Length > 0 && ",.;:!?，。；：！？、)]}）》】」』".Contains(result[^1]))
            result = result[..^1].TrimEnd();
        return result;
    }

    /// <summary>
    /// Creates a fresh OnlineFormatService per call; this class keeps no format state.
    /// </summary>
    public Task<OnlineMediaInfo> GetAvailableFormatsAsync(string url, bool playlist, CancellationToken cancellationToken) =>
        new OnlineFormatService().GetAvailableFormatsAsync(url, playlist, cancellationToken);

    /// <summary>
    /// Single entry point for format-selection arguments, shared by downloads and reachable
    /// internally.
    /// </summary>
    internal static IReadOnlyList<string> BuildFormatArguments(OnlineDownloadOptions options, bool playlist) =>
        OnlineDownloadFormatBuilder.Build(options, playlist);

    /// <summary>
    /// True for youtube.com or its subdomains when the path is /playlist, or when the query has
    /// list= but no v=. Example: "?list=PL1" gives true, "?v=abc&amp;list=PL1" gives false, and any
    /// youtu.be address gives false. It only affects format arguments; --yes-playlist or
    /// --no-playlist still follows the caller's flag.
    /// </summary>
    private static bool IsPlaylistOnlyUrl(Uri uri)
    {
        var youtubeHost = uri.IdnHost.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
            || uri.IdnHost.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase);
        if (!youtubeHost) return false;
        return uri.AbsolutePath.Equals("/playlist", StringComparison.OrdinalIgnoreCase)
            || (Regex.IsMatch(uri.Query, @"(?:^|[?&])list=", RegexOptions.CultureInvariant)
                && !Regex.IsMatch(
                    uri.Query,
                    @"(?:^|[?&])v=",
                    RegexOptions.CultureInvariant));
    }

    /// <summary>
    /// Convenience overload that uses default download options.
    /// </summary>
    public Task<OnlineDownloadResult> DownloadAsync(string url, bool playlist, string destination, CancellationToken cancellationToken) =>
        DownloadAsync(url, playlist, destination, new OnlineDownloadOptions(), cancellationToken);

    public Task<OnlineDownloadResult> DownloadAsync(string url, bool playlist, string destination, OnlineDownloadOptions options, CancellationToken cancellationToken) =>
        DownloadCoreAsync(url, playlist, destination, options, cancellationToken, shortSourceNames: false);

    /// <summary>
    /// Single-video variant for input sources. It rejects playlist=true outright and asks for short
    /// "source [id] [format]" file names.
    /// </summary>
    public Task<OnlineDownloadResult> DownloadSourceAsync(string url, bool playlist, string destination, OnlineDownloadOptions options, CancellationToken cancellationToken)
    {
        if (playlist) throw new ArgumentException("An input source must reference one video, not a playlist.", nameof(playlist));
        return DownloadCoreAsync(url, playlist: false, destination, options, cancellationToken, shortSourceNames: true);
    }

    /// <summary>
    /// Validates, launches the resolver, streams its output, resolves the produced files, and
    /// always kills the process and cleans the temporary directory in the finally block.
    /// </summary>
    private async Task<OnlineDownloadResult> DownloadCoreAsync(string url, bool playlist, string destination, OnlineDownloadOptions options, CancellationToken cancellationToken, bool shortSourceNames)
    {
        // Normalizing before validation lets pasted text with labels or punctuation still resolve
        // to a usable absolute http or https address.
        url = NormalizeUrl(url);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var inputUri) || inputUri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException(LocalizationService.Current.Text("Only complete http:// or https:// media addresses are supported."));
        ArgumentNullException.ThrowIfNull(options);
        // A playlist-only URL gets playlist format arguments even when the caller passed
        // playlist=false.
        var fileSelectionArguments = BuildFormatArguments(options, playlist || IsPlaylistOnlyUrl(inputUri));
        // The lease is disposed only when this method exits, which is after the finally block's
        // cleanup has run.
        await using var resolverLease = await new YtDlpUpdateService()
            .AcquireResolverLeaseAsync(cancellationToken);
        var resolver = resolverLease.Resolver;
        if (!File.Exists(resolver.Path))
            throw new FileNotFoundException(
                LocalizationService.Current.Text("The online video component is missing. Reinstall the full application package."),
                resolver.Path);
        // The resolver must match the SHA-256 recorded on its lease before any process is started.
        if (!ToolIntegrityVerifier.VerifyFile(resolver.Path, resolver.Sha256))
            throw new InvalidDataException(
                LocalizationService.Current.Text("The bundled online video component failed its integrity check. Reinstall the application."));

        // The script runtime is optional: when present it must match the pinned hash, and when
        // absent the runtime argument is simply left out.
        var scriptRuntime = ResolveScriptRuntime();
        var scriptRuntimeExists = File.Exists(scriptRuntime);
        if (scriptRuntimeExists
            && !ToolIntegrityVerifier.VerifyFile(
                scriptRuntime,
                "98f8c2a2d470e4ccb04c935c86ff8050817d877762aec5eaeeb9e409ccb3b9fd"))
            throw new InvalidDataException(
                LocalizationService.Current.Text("The bundled script runtime failed its integrity check. Reinstall the application."));

        // The directory is created before GetFullPath so that later path comparisons in
        // ResolveDownloadedFiles all use the same absolute form.
        Directory.CreateDirectory(destination);
        destination = Path.GetFullPath(destination);
        // Snapshot of media files already present. ResolveDownloadedFiles ignores these unless the
        // resolver reports them.
        var filesBeforeDownload = new HashSet<string>(
            EnumerateSupportedFiles(destination),
            StringComparer.OrdinalIgnoreCase);

        // The job directory is created and journaled before the process starts, so a crash
        // mid-download leaves an entry that RecoverPendingCleanupAsync can act on.
        // RegisterCleanupEntry throws on failed validation before any process exists.
        var ownedTemporaryDirectory = CreateOwnedCleanupDirectory();
        var temporaryDirectory = ownedTemporaryDirectory.Path;
        RegisterCleanupEntry(ownedTemporaryDirectory);
        LastCleanupResult = null;

        // Both streams are redirected and decoded as UTF-8 to match the --encoding utf-8 argument
        // below.
        var startInfo = new ProcessStartInfo(resolver.Path)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
            WorkingDirectory = destination
        };
        // The --print and --progress-template options make the resolver emit __MEDIA_ID__,
        // __FILE__ and __PROGRESS__ lines for HandleOutputLine. The output templates embed "[id]"
        // and "[format_id]" so ResolveDownloadedFiles can match files to media IDs by the
        // bracketed ID.
        var arguments = new List<string>
        {
            "--no-config",
            "--no-color",
            "--encoding", "utf-8",
            "--newline",
            "--progress",
            "--windows-filenames",
            "--trim-filenames", "180",
            "--no-overwrites",
            "--no-mtime",
            playlist ? "--yes-playlist" : "--no-playlist",
            "--ffmpeg-location", Path.GetDirectoryName(_ffmpeg.FfmpegPath)!,
            "--paths", "home:" + destination,
            "--paths", "temp:" + temporaryDirectory,
            // Keep the page URL's video ID and the title.
            "--output", shortSourceNames
                ? "source [%(id)s] [%(format_id)s].%(ext)s"
                : "%(title).100B [%(id)s] [%(format_id)s].%(ext)s",
            "--progress-delta", "0.2",
            "--progress-template", "download:__PROGRESS__:%(info.vcodec)s|%(info.acodec)s|%(progress._percent_str)s|%(progress._speed_str)s|%(progress._eta_str)s",
            "--print", "before_dl:__MEDIA_ID__:%(id)s",
            "--print", "after_move:__FILE__:%(filepath)s"
        };
        arguments.AddRange(fileSelectionArguments);
        // Without playlist mode only the first item is fetched, lazily, so an address that names a
        // list still yields one video.
        if (!playlist)
        {
            arguments.AddRange(new[] { "--playlist-items", "1", "--lazy-playlist" });
        }
        if (scriptRuntimeExists)
            arguments.AddRange(new[] { "--js-runtimes", "deno:" + scriptRuntime });
        // The URL goes last, after all options. ArgumentList escapes each entry separately, so
        // paths and the URL need no manual quoting.
        arguments.Add(url);
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Publishing the process here is what lets CancelActive reach it.
        lock (_processLock) _activeProcess = process;
        var files = new List<string>();
        var mediaIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // diagnostics collects unmarked lines from both streams, while stderrDiagnostics collects
        // non-progress stderr lines. AddDiagnostic caps each at 30.
        var diagnostics = new Queue<string>();
        var stderrDiagnostics = new Queue<string>();
        string? lastStderrError = null;
        // Both reader callbacks mutate the same lists and queues, so they are serialized on this
        // per-download lock.
        var outputLock = new object();
        // Tells the finally block whether there is a process to kill.
        var processStarted = false;
        try
        {
            if (!process.Start()) throw new InvalidOperationException(LocalizationService.Current.Text("The online video component could not be started."));
            processStarted = true;
            ProgressChanged?.Invoke(this, new OnlineDownloadProgress(0, string.Empty, string.Empty, "Resolving video address…"));
            var outputTask = ReadLinesAsync(process.StandardOutput, line =>
            {
                lock (outputLock) HandleOutputLine(line, files, mediaIds, diagnostics);
            }, cancellationToken);
            // A stderr line is recorded as a diagnostic unless it is progress output. A line
            // containing ERROR: is also kept, redacted and cut to 4096 characters, as the last
            // error. Marker parsing still runs, so markers work on either stream, and unmarked
            // stderr lines land in both queues.
            var errorTask = ReadLinesAsync(process.StandardError, line =>
            {
                lock (outputLock)
                {
                    if (!line.TrimStart().StartsWith("__PROGRESS__:", StringComparison.Ordinal))
                        AddDiagnostic(stderrDiagnostics, line);
                    if (line.Contains("ERROR:", StringComparison.OrdinalIgnoreCase))
                    {
                        var redacted = RedactDiagnosticText(line.Trim());
                        lastStderrError = redacted.Length > 4096 ? redacted[..4096] : redacted;
                    }
                    HandleOutputLine(line, files, mediaIds, diagnostics);
                }
            }, cancellationToken);
            // Waits for exit and then for both readers to drain, so every line is parsed before
            // files are resolved. Cancellation here surfaces as OperationCanceledException.
            await process.WaitForExitAsync(cancellationToken);
            await Task.WhenAll(outputTask, errorTask);

            var downloadedFiles = ResolveDownloadedFiles(destination, filesBeforeDownload, files, mediaIds);
            // A nonzero exit code with files present is treated as success with a warning; the
            // warning is null on exit code 0.
            var warning = BuildDownloadWarning(process.ExitCode, stderrDiagnostics, diagnostics, lastStderrError);

            // Zero resolved files is a failure whatever the exit code, and the report prefers the
            // stderr tail when it has lines.
            if (downloadedFiles.Count == 0)
            {
                throw CreateDownloadException(
                    LocalizationService.Current.Text("The online media could not be downloaded. Check the address, permissions, network and free disk space, then try again."),
                    inputUri,
                    stderrDiagnostics.Count > 0 ? stderrDiagnostics : diagnostics,
                    process.ExitCode,
                    resolverPath: resolver.Path,
                    resolverSha256: resolver.Sha256,
                    resolverVersion: resolver.Version);
            }
            ProgressChanged?.Invoke(this, new OnlineDownloadProgress(100, string.Empty, string.Empty, LocalizationService.Current.Text("Downloaded {0} file(s)", downloadedFiles.Count)));
            return new OnlineDownloadResult(downloadedFiles, warning);
        }
        catch (OperationCanceledException)
        {
            // Kills the process tree before rethrowing; the finally block still performs cleanup.
            CancelActive();
            throw;
        }
        catch (OnlineDownloadException)
        {
            // Exceptions already built by CreateDownloadException pass through without being
            // wrapped a second time.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, such as a start or IO error, is wrapped. The exit code is read
            // only if the process has exited, and the empty catch covers HasExited throwing.
            int? exitCode = null;
            try { if (process.HasExited) exitCode = process.ExitCode; } catch { }
            string[] failureDiagnostics;
            // The readers may still be running when an exception escapes before Task.WhenAll, so
            // the queues are copied under their lock.
            lock (outputLock)
            {
                failureDiagnostics = (stderrDiagnostics.Count > 0 ? stderrDiagnostics : diagnostics).ToArray();
            }
            throw CreateDownloadException(
                exception.Message,
                inputUri,
                failureDiagnostics,
                exitCode,
                exception,
                resolver.Path,
                resolver.Sha256,
                resolver.Version);
        }
        finally
        {
            // Kills the whole tree if it is still running and waits up to 3 seconds. Errors are
            // ignored so that cleanup below always runs.
            if (processStarted)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                        using var forcedExitCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        await process.WaitForExitAsync(forcedExitCancellation.Token);
                    }
                }
                catch { }
            }
            // Clears the slot only if it still holds this process, leaving a newer download on the
            // same instance untouched.
            lock (_processLock) if (_activeProcess == process) _activeProcess = null;
            // Cleanup runs after the process is gone, so its files are no longer held open. The
            // journal entry is removed only on success, which leaves failures for a later retry.
            LastCleanupResult = await CleanupTemporaryDirectoryAsync(ownedTemporaryDirectory);
            if (LastCleanupResult.Succeeded) UnregisterCleanupPath(temporaryDirectory);
        }
    }

    /// <summary>
    /// Cancels by killing the current process tree. Exceptions, such as the process exiting between
    /// the check and Kill, are ignored.
    /// </summary>
    public void CancelActive()
    {
        lock (_processLock)
        {
            try { if (_activeProcess is { HasExited: false }) _activeProcess.Kill(true); } catch { }
        }
    }

    /// <summary>
    /// Routes one line by its marker prefix: file paths and media IDs are collected, progress lines
    /// raise ProgressChanged, and everything else becomes a diagnostic.
    /// </summary>
    private void HandleOutputLine(string line, List<string> files, HashSet<string> mediaIds, Queue<string> diagnostics)
    {
        line = line.Trim();
        if (line.StartsWith("__FILE__:", StringComparison.Ordinal))
        {
            var path = line["__FILE__:".Length..].Trim();
            // Blank paths are skipped; others are stored as absolute paths.
            if (!string.IsNullOrWhiteSpace(path)) files.Add(Path.GetFullPath(path));
            return;
        }
        if (line.StartsWith("__MEDIA_ID__:", StringComparison.Ordinal))
        {
            var id = line["__MEDIA_ID__:".Length..].Trim();
            // Blank IDs and the literal "NA" are not recorded.
            if (!string.IsNullOrWhiteSpace(id) && id != "NA") mediaIds.Add(id);
            return;
        }
        if (line.StartsWith("__PROGRESS__:", StringComparison.Ordinal))
        {
            // The fields are vcodec|acodec|percent|speed|eta, and missing ones fall back to
            // defaults. Example: " 45.3%" parses to 45.3, while an unparsable percent leaves 0
            // because TryParse zeroes it on failure.
            var parts = line["__PROGRESS__:".Length..].Split('|');
            var videoCodec = parts.ElementAtOrDefault(0)?.Trim() ?? "none";
            var audioCodec = parts.ElementAtOrDefault(1)?.Trim() ?? "none";
            double.TryParse((parts.ElementAtOrDefault(2)?.Trim() ?? "0").TrimEnd('%'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var percentage);
            var speed = parts.ElementAtOrDefault(3)?.Trim() ?? string.Empty;
            var eta = parts.ElementAtOrDefault(4)?.Trim() ?? string.Empty;
            // Example: "avc1|none|…" counts as video-only and "none|opus|…" as audio-only. Two
            // real codecs, or two missing ones, give the generic status.
            var videoOnly = videoCodec is not ("none" or "NA") && audioCodec is "none" or "NA";
            var audioOnly = audioCodec is not ("none" or "NA") && videoCodec is "none" or "NA";
            var status = videoOnly
                ? "Downloading video stream"
                : audioOnly
                    ? "Downloading audio stream"
                    : "Downloading online media";
            ProgressChanged?.Invoke(this, new OnlineDownloadProgress(
                Math.Clamp(percentage, 0, 100), speed, eta, status));
            return;
        }
        AddDiagnostic(diagnostics, line);
    }

    /// <summary>
    /// Chooses at most one file per media ID, then adds any other reported or new files that carry
    /// no known ID bracket. Reported paths count only if they exist inside the destination,
    /// subfolders included, and have a supported extension. Example: for ID abc, a reported "T
    /// [abc] [137+140].mkv" beats a new unreported "T [abc] [137].mp4" because reported ranks
    /// first. After that, new files beat old ones, followed by editing score, newest write time and
    /// name.
    /// </summary>
    internal static List<string> ResolveDownloadedFiles(
        string destination,
        HashSet<string> filesBeforeDownload,
        IEnumerable<string> reportedFiles,
        IReadOnlySet<string> mediaIds)
    {
        destination = Path.GetFullPath(destination);
        var reported = new HashSet<string>(
            reportedFiles.Select(Path.GetFullPath)
                .Where(path => File.Exists(path) && IsPathInside(path, destination) && IsSupportedMedia(path)),
            StringComparer.OrdinalIgnoreCase);

        var current = new HashSet<string>(
            EnumerateSupportedFiles(destination),
            StringComparer.OrdinalIgnoreCase);
        // Adds reported files, which may sit in subfolders that the top-level enumeration does not
        // see.
        current.UnionWith(reported);

        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mediaId in mediaIds)
        {
            var selected = current.Where(path =>
                    Path.GetFileName(path).Contains("[" + mediaId + "]", StringComparison.OrdinalIgnoreCase))
                .Where(path => reported.Contains(path) || !filesBeforeDownload.Contains(path))
                .OrderByDescending(reported.Contains)
                .ThenByDescending(path => !filesBeforeDownload.Contains(path))
                .ThenByDescending(EditingCompatibilityScore)
                .ThenByDescending(path => File.GetLastWriteTimeUtc(path))
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Only the top candidate is kept, so other files with the same ID, such as separate
            // stream files, are left out of the result.
            if (selected.Count > 0) results.Add(selected[0]);
        }

        // Fallback for sources without an id marker: only files either reported
        // by yt-dlp or created after we opened this user-selected directory.
        foreach (var path in current)
        {
            // Files carrying a known ID bracket were already decided by the per-ID pass, so
            // skipping them keeps one file per ID.
            if (mediaIds.Any(id => Path.GetFileName(path).Contains("[" + id + "]", StringComparison.OrdinalIgnoreCase))) continue;
            if (reported.Contains(path) || !filesBeforeDownload.Contains(path)) results.Add(path);
        }
        // The result is sorted case-insensitively, which gives a stable order for callers.
        return results.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Ranks containers for tie-breaking: mp4/m4v 4, mov 3, mkv 2, webm 1, anything else 0.
    /// </summary>
    private static int EditingCompatibilityScore(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp4" or ".m4v" => 4,
        ".mov" => 3,
        ".mkv" => 2,
        ".webm" => 1,
        _ => 0
    };

    /// <summary>
    /// Lists top-level media files as full paths. ToArray runs inside the try, so errors during
    /// lazy enumeration are caught too, and a missing or unreadable directory yields an empty set.
    /// </summary>
    private static IEnumerable<string> EnumerateSupportedFiles(string directory)
    {
        try
        {
            return Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFullPath)
                .Where(IsSupportedMedia)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// What counts as media is decided by MediaProbeService's extension set.
    /// </summary>
    private static bool IsSupportedMedia(string path) => MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// A separator is appended so that "C:\out" does not match "C:\output\x", and the directory
    /// never counts as inside itself.
    /// </summary>
    private static bool IsPathInside(string path, string directory)
    {
        var normalizedDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads until the stream returns null at end of output, invoking the callback for each line.
    /// </summary>
    private static async Task ReadLinesAsync(StreamReader reader, Action<string> onLine, CancellationToken cancellationToken)
    {
        while (await reader.ReadLineAsync(cancellationToken) is { } line) onLine(line);
    }

    /// <summary>
    /// Skips blank lines, redacts the rest and truncates them to 4096 characters. Only the newest
    /// 30 lines are kept.
    /// </summary>
    private static void AddDiagnostic(Queue<string> diagnostics, string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        var cleaned = RedactDiagnosticText(line.Trim());
        diagnostics.Enqueue(cleaned.Length > 4096 ? cleaned[..4096] : cleaned);
        while (diagnostics.Count > 30) diagnostics.Dequeue();
    }

    /// <summary>
    /// A completed yt-dlp/extractor-ffmpeg pipeline can legitimately exit with
    /// a non-zero code after every selected media stream, subtitle or final file
    /// has been written. Preserve a non-fatal warning in that case.
    /// </summary>
    internal static string? BuildDownloadWarning(
        int exitCode,
        IEnumerable<string> stderr,
        IEnumerable<string> fallbackDiagnostics,
        string? lastError = null)
    {
        // A zero exit code means a clean run, so there is no warning.
        if (exitCode == 0) return null;

        // Keep the recent stderr tail rather than the first patch/progress
        // line. yt-dlp usually reports the useful validation or postprocessor
        // reason near the end of its log.
        var lines = stderr.Where(line => !string.IsNullOrWhiteSpace(line))
            .TakeLast(30)
            .Select(RedactDiagnosticText)
            .ToList();
        // Falls back to unmarked output lines only when stderr produced nothing usable.
        if (lines.Count == 0)
            lines = fallbackDiagnostics.Where(line => !string.IsNullOrWhiteSpace(line))
                .TakeLast(30)
                .Select(RedactDiagnosticText)
                .ToList();
        // The remembered error goes first unless it is already listed; the oldest line is dropped
        // first when the list is full, keeping at most 30.
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            var redactedLastError = RedactDiagnosticText(lastError!);
            if (!lines.Contains(redactedLastError, StringComparer.Ordinal))
            {
                if (lines.Count == 30) lines.RemoveAt(0);
                lines.Insert(0, redactedLastError);
            }
        }

        // With no lines at all, the warning is a localized message naming the exit code.
        return lines.Count > 0
            ? string.Join(Environment.NewLine, lines)
            : LocalizationService.Current.Text("The online video component exited with code {0}.", exitCode);
    }

    /// <summary>
    /// Builds the user-facing summary, the last ERROR line shown at most 700 characters plus an
    /// ellipsis, and a full diagnostic log. The log is persisted, and its path, or null if writing
    /// failed, travels on the exception.
    /// </summary>
    internal static OnlineDownloadException CreateDownloadException(
        string summary,
        Uri inputUri,
        IEnumerable<string> diagnostics,
        int? exitCode,
        Exception? innerException = null,
        string? resolverPath = null,
        string? resolverSha256 = null,
        string? resolverVersion = null)
    {
        // Only the last 30 diagnostic lines are used, each redacted.
        var redactedDiagnostics = diagnostics.TakeLast(30)
            .Select(RedactDiagnosticText)
            .ToArray();
        var summaryError = redactedDiagnostics.LastOrDefault(line =>
            line.Contains("ERROR:", StringComparison.OrdinalIgnoreCase));

        var normalizedSummary = RedactDiagnosticText(summary);
        if (!string.IsNullOrWhiteSpace(summaryError))
        {
            var shown = summaryError.Length <= 700
                ? summaryError
                : summaryError[..700] + "…";
            normalizedSummary = normalizedSummary + Environment.NewLine + Environment.NewLine + shown;
        }

        var diagnosticLog = new StringBuilder();
        diagnosticLog.AppendLine("Online import diagnostic: 1");
        diagnosticLog.AppendLine("UTC: " + DateTime.UtcNow.ToString(
            "O", CultureInfo.InvariantCulture));
        // When no resolver details were passed, the default bundled path and a pinned hash are
        // recorded instead.
        resolverPath ??= ResolveResolver();
        diagnosticLog.AppendLine("Tool: " + Path.GetFileName(resolverPath));
        diagnosticLog.AppendLine("Tool path: " + resolverPath);
        diagnosticLog.AppendLine("Tool version: " + (resolverVersion ?? "not recorded"));
        diagnosticLog.AppendLine("Verified tool SHA-256: " +
            (resolverSha256 ?? "e7cafc44db8aa433da8dd78303b9157f2c1dd509c4cbfcd8418081b7e1d26a7a"));
        // Records whether the runtime file exists at the moment the log is written.
        diagnosticLog.AppendLine("Script runtime: " +
            (File.Exists(ResolveScriptRuntime()) ? "deno.exe" : "not bundled"));
        diagnosticLog.AppendLine("Pinned runtime SHA-256: 98f8c2a2d470e4ccb04c935c86ff8050817d877762aec5eaeeb9e409ccb3b9fd");
        // The input appears only in its SafeDiagnosticUrl form, never as the raw address.
        diagnosticLog.AppendLine("Input: " + SafeDiagnosticUrl(inputUri));
        // A null exit code is written as "not started/unknown".
        diagnosticLog.AppendLine("Exit code: " + (exitCode?.ToString(
            CultureInfo.InvariantCulture) ?? "not started/unknown"));
        diagnosticLog.AppendLine("Failure: " + RedactDiagnosticText(summary));
        diagnosticLog.AppendLine("stderr tail (up to 30 non-progress lines; URLs and credentials redacted):");
        foreach (var line in redactedDiagnostics) diagnosticLog.AppendLine(line);

        var log = diagnosticLog.ToString();
        return new OnlineDownloadException(normalizedSummary, log, exitCode,
            PersistDownloadDiagnostic(log), innerException);
    }

    /// <summary>
    /// Writes the log under application data using a name built from a UTC timestamp and a GUID.
    /// FileMode.CreateNew ensures no existing file is overwritten, and the text is UTF-8 without a
    /// BOM.
    /// </summary>
    private static string? PersistDownloadDiagnostic(string diagnosticLog)
    {
        try
        {
            var directory = AppDataPaths.UnderProduct(["Logs", "OnlineImport"]);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"online-import-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.log");
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(diagnosticLog);
            return path;
        }
        catch
        {
            // A diagnostic file must never hide the real import failure or create
            // a new one while handling it.
            return null;
        }
    }

    /// <summary>Remove credentials and query tokens from diagnostic text. Only
    /// explicit URLs and secret-bearing field values are redacted.</summary>
    internal static string RedactDiagnosticText(string value)
    {
        value = Regex.Replace(
            value,
            @"https?://[^\s<>""']+",
            match => Uri.TryCreate(match.Value, UriKind.Absolute, out var uri)
                ? SafeDiagnosticUrl(uri)
                : "<url>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Header-like fields keep their name and separator while the rest of the line is replaced.
        // Example: "Cookie: a=1; b=2" becomes "Cookie: <redacted>".
        value = Regex.Replace(
            value,
            @"(\b(?:cookie|set-cookie|authorization|proxy-authorization)\s*[:=]\s*)[^\r\n]*",
            "$1<redacted>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Token-like fields lose their value up to whitespace, a comma or a semicolon. Example:
        // "password=abc, x" becomes "password=<redacted>, x".
        return Regex.Replace(
            value,
            @"(\b(?:access_token|refresh_token|token|password|passwd|secret|api_key|signature)\s*[:=]\s*)[^\s,;]+",
            "$1<redacted>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string SafeDiagnosticUrl(Uri uri)
    {
        var endpoint = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
        var host = uri.IdnHost;
        if (host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase))
        {
            var video = Regex.Match(uri.Query, @"(?:^|[?&])v=([A-Za-z0-9_-]{11})(?:&|$)",
                RegexOptions.CultureInvariant);
            if (video.Success) return endpoint + "/watch?v=" + video.Groups[1].Value;
            var shortForm = Regex.Match(uri.AbsolutePath, @"^/(?:shorts|embed|live)/([A-Za-z0-9_-]{11})(?:/|$)",
                RegexOptions.CultureInvariant);
            if (shortForm.Success) return endpoint + "/watch?v=" + shortForm.Groups[1].Value;
        }
        else if (host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            var id = uri.AbsolutePath.Trim('/');
            if (Regex.IsMatch(id, @"^[A-Za-z0-9_-]{11}$", RegexOptions.CultureInvariant))
                return endpoint + "/" + id;
        }
        return endpoint;
    }


    /// <summary>
    /// Only paths that match a journal entry are acted on, and the directory cleaned is re-derived
    /// from the entry, never taken from the caller's string. Anything else fails without touching
    /// the disk.
    /// </summary>
    public async Task<OnlineCleanupResult> RetryCleanupAsync(string path)
    {
        var journalEntry = FindCleanupEntry(path);
        var result = journalEntry is null
            ? new OnlineCleanupResult(false, path,
                "The cleanup request is not registered as an application-owned online import job.")
            : await CleanupTemporaryDirectoryAsync(ToOwnedDirectory(journalEntry));
        LastCleanupResult = result;
        if (result.Succeeded) UnregisterCleanupPath(path);
        return result;
    }

    /// <summary>
    /// Validates ownership, allowing the directory to be absent, then makes up to four attempts
    /// after waits of 0, 120, 350 and 800 ms. Each attempt revalidates with the directory required
    /// before deleting, and the message of the last exception is reported if all attempts fail.
    /// </summary>
    private static async Task<OnlineCleanupResult> CleanupTemporaryDirectoryAsync(
        OwnedOnlineCleanupDirectory owned)
    {
        if (!IsSafeCleanupEntry(owned, requireExistingDirectory: false))
            return new OnlineCleanupResult(false, owned.Path,
                "The cleanup request failed application ownership validation.");

        Exception? lastError = null;
        foreach (var delay in new[] { 0, 120, 350, 800 })
        {
            if (delay > 0) await Task.Delay(delay);
            try
            {
                if (Directory.Exists(owned.Path))
                {
                    // A marker that changed between attempts ends the cleanup at once rather than
                    // retrying.
                    if (!IsSafeCleanupEntry(owned, requireExistingDirectory: true))
                        return new OnlineCleanupResult(false, owned.Path,
                            "The cleanup directory changed or lost its ownership marker.");
                    DeleteOwnedTreeWithoutFollowingReparsePoints(owned.Path, owned.Path);
                }
                // An absent directory counts as success, including one that never existed.
                if (!Directory.Exists(owned.Path)) return new OnlineCleanupResult(true, owned.Path);
            }
            catch (Exception exception)
            {
                lastError = exception;
            }
        }
        return new OnlineCleanupResult(false, owned.Path,
            lastError?.Message ?? "The temporary directory still exists after cleanup.");
    }

    private static string CleanupJournalPath => AppDataPaths.UnderProduct("online-cleanup-pending.txt");
    /// <summary>
    /// Internal accessors that expose the private paths, the marker name and recovery to test code.
    /// </summary>
    internal static string CleanupJournalPathForTest => CleanupJournalPath;
    internal static string CleanupRootPathForTest => CleanupRootPath;
    internal static string CleanupMarkerFileNameForTest => CleanupMarkerFileName;
    internal static Task RecoverKnownOrphansForTestAsync() => RecoverKnownOrphansAsync();
    /// <summary>
    /// Parent directory of every job directory; IsSafeCleanupEntry requires each job to sit
    /// directly inside it.
    /// </summary>
    private static string CleanupRootPath =>
        AppDataPaths.UnderProduct("OnlineImportTemp");

    /// <summary>
    /// Checks the path up to the root's parent for reparse points and creates the root. It then
    /// makes ".url-import-" plus a 32-hex GUID and writes a marker with a 64-hex random nonce.
    /// CreateNew, write-through and an explicit flush put the marker on disk before
    /// RegisterCleanupEntry validates it.
    /// </summary>
    private static OwnedOnlineCleanupDirectory CreateOwnedCleanupDirectory()
    {
        EnsureCleanupRootIsSafe();
        Directory.CreateDirectory(CleanupRootPath);
        var jobId = Guid.NewGuid().ToString("N");
        var nonce = RandomNumberGenerator.GetHexString(64, lowercase: true);
        var directory = Path.Combine(CleanupRootPath, ".url-import-" + jobId);
        Directory.CreateDirectory(directory);
        var ownership = new OnlineCleanupOwnership(CleanupProductName,
            CleanupSchemaVersion, jobId, nonce);
        using (var stream = new FileStream(Path.Combine(directory, CleanupMarkerFileName),
                   FileMode.CreateNew, FileAccess.Write, FileShare.None,
                   4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, ownership, CleanupJson);
            stream.Flush(flushToDisk: true);
        }
        return new OwnedOnlineCleanupDirectory(jobId, nonce, directory);
    }

    /// <summary>
    /// Test helper that also journals the directory, as a real download does.
    /// </summary>
    internal static string CreateOwnedCleanupDirectoryForTest()
    {
        var owned = CreateOwnedCleanupDirectory();
        RegisterCleanupEntry(owned);
        return owned.Path;
    }

    internal static void WriteCleanupJournalForTest(IEnumerable<OnlineCleanupJournalEntry> entries)
    {
        lock (JournalLock) WriteJournalUnsafe(entries.ToList());
    }

    /// <summary>
    /// Validation requires the directory and marker to exist. An existing entry with the same job
    /// ID is replaced, so each ID appears at most once.
    /// </summary>
    private static void RegisterCleanupEntry(OwnedOnlineCleanupDirectory owned)
    {
        if (!IsSafeCleanupEntry(owned, requireExistingDirectory: true))
            throw new InvalidDataException("The online import temporary directory failed ownership validation.");
        lock (JournalLock)
        {
            var entries = ReadJournalUnsafe();
            entries.RemoveAll(entry => entry.JobId.Equals(owned.JobId, StringComparison.OrdinalIgnoreCase));
            entries.Add(new OnlineCleanupJournalEntry(owned.JobId, owned.Nonce, DateTimeOffset.UtcNow));
            WriteJournalUnsafe(entries);
        }
    }

    /// <summary>
    /// Removes every entry whose derived path equals the full form of the given path. The whole
    /// journal is rewritten, and an empty journal is deleted.
    /// </summary>
    private static void UnregisterCleanupPath(string path)
    {
        lock (JournalLock)
        {
            var fullPath = Path.GetFullPath(path);
            WriteJournalUnsafe(ReadJournalUnsafe()
                .Where(entry => !string.Equals(ToOwnedDirectory(entry).Path, fullPath, StringComparison.OrdinalIgnoreCase))
                .ToList());
        }
    }

    /// <summary>
    /// Snapshots entries under the lock, then cleans outside it because cleanup awaits. Invalid
    /// entries are dropped, and valid ones are removed only when cleanup succeeded or the entry
    /// became invalid. Everything else stays for the next run.
    /// </summary>
    private static async Task RecoverKnownOrphansAsync()
    {
        List<OnlineCleanupJournalEntry> entries;
        lock (JournalLock) entries = ReadJournalUnsafe();
        foreach (var entry in entries)
        {
            var owned = ToOwnedDirectory(entry);
            if (!IsSafeCleanupEntry(owned, requireExistingDirectory: false))
            {
                UnregisterCleanupPath(owned.Path);
                continue;
            }

            var result = await CleanupTemporaryDirectoryAsync(owned);
            if (result.Succeeded || !IsSafeCleanupEntry(owned, requireExistingDirectory: false))
                UnregisterCleanupPath(owned.Path);
        }
    }

    /// <summary>
    /// Returns null for a path that GetFullPath cannot handle, or for one with no matching entry.
    /// </summary>
    private static OnlineCleanupJournalEntry? FindCleanupEntry(string path)
    {
        string fullPath;
        try { fullPath = Path.GetFullPath(path); } catch { return null; }
        lock (JournalLock)
        {
            return ReadJournalUnsafe().FirstOrDefault(entry =>
                string.Equals(ToOwnedDirectory(entry).Path, fullPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The path is always rebuilt from the root and the job ID, never stored.
    /// </summary>
    private static OwnedOnlineCleanupDirectory ToOwnedDirectory(OnlineCleanupJournalEntry entry) =>
        new(entry.JobId, entry.Nonce, Path.GetFullPath(Path.Combine(CleanupRootPath, ".url-import-" + entry.JobId)));

    /// <summary>
    /// Returns false on any exception. A missing directory passes only when
    /// requireExistingDirectory is false. The marker must be under 16 KiB, carry the expected
    /// product, schema and job ID, and hold a nonce equal to the journal's in a fixed-time compare.
    /// </summary>
    private static bool IsSafeCleanupEntry(
        OwnedOnlineCleanupDirectory owned, bool requireExistingDirectory)
    {
        try
        {
            if (!IsValidJobId(owned.JobId) || !IsValidNonce(owned.Nonce)) return false;
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(CleanupRootPath));
            var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(owned.Path));
            // The path must be exactly the job directory derived from the ID;
            // an arbitrary path string is never accepted.
            var expected = Path.Combine(root, ".url-import-" + owned.JobId);
            if (!string.Equals(path, expected, StringComparison.OrdinalIgnoreCase)) return false;
            // The job directory must sit directly under the root, not deeper.
            if (!string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)) return false;
            // No directory from the local application root down to the cleanup root may be a
            // reparse point.
            if (!IsPathChainFreeOfReparsePoints(AppDataPaths.LocalRoot, root)) return false;
            if (!Directory.Exists(path)) return !requireExistingDirectory;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            var markerPath = Path.Combine(path, CleanupMarkerFileName);
            if (!File.Exists(markerPath) ||
                (File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) != 0) return false;
            if (new FileInfo(markerPath).Length > 16 * 1024) return false;
            var marker = JsonSerializer.Deserialize<OnlineCleanupOwnership>(
                File.ReadAllText(markerPath, Encoding.UTF8));
            if (marker is null || marker.Product != CleanupProductName ||
                marker.SchemaVersion != CleanupSchemaVersion ||
                !marker.JobId.Equals(owned.JobId, StringComparison.OrdinalIgnoreCase) ||
                !IsValidNonce(marker.Nonce)) return false;
            return FixedTimeHexEquals(marker.Nonce, owned.Nonce);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The target must equal the anchor or lie under it. The anchor and each existing component are
    /// checked, and components that do not exist are skipped, so a path not yet created passes.
    /// Example: anchor C:\A with target C:\A\B\C checks C:\A, C:\A\B and C:\A\B\C.
    /// </summary>
    private static bool IsPathChainFreeOfReparsePoints(string anchor, string target)
    {
        anchor = Path.TrimEndingDirectorySeparator(Path.GetFullPath(anchor));
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        if (!target.Equals(anchor, StringComparison.OrdinalIgnoreCase) &&
            !target.StartsWith(anchor + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;
        if (Directory.Exists(anchor) &&
            (File.GetAttributes(anchor) & FileAttributes.ReparsePoint) != 0) return false;
        var relative = Path.GetRelativePath(anchor, target);
        var current = anchor;
        foreach (var component in relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (component is "" or ".") continue;
            current = Path.Combine(current, component);
            if (Directory.Exists(current) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Checks only up to the root's parent because the root may not exist yet; IsSafeCleanupEntry
    /// later covers the root itself.
    /// </summary>
    private static void EnsureCleanupRootIsSafe()
    {
        var anchor = AppDataPaths.LocalRoot;
        var target = Path.GetDirectoryName(Path.GetFullPath(CleanupRootPath))!;
        if (!IsPathChainFreeOfReparsePoints(anchor, target))
            throw new IOException("The application data path contains a reparse point and cannot be used for online import cleanup.");
    }

    /// <summary>
    /// Deletes depth-first. Reparse points are removed as links without descending into them,
    /// read-only files are cleared first, and the root-level marker is deleted last. Any entry or
    /// path outside the owned root throws IOException, and the retry loop in
    /// CleanupTemporaryDirectoryAsync catches it.
    /// </summary>
    private static void DeleteOwnedTreeWithoutFollowingReparsePoints(string current, string ownedRoot)
    {
        current = Path.GetFullPath(current);
        ownedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ownedRoot));
        if (current != ownedRoot && !current.StartsWith(ownedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Cleanup traversal escaped the owned temporary directory.");
        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Cleanup refused to traverse a reparse point.");

        // AttributesToSkip None also enumerates hidden and system entries, which the default
        // options skip. IgnoreInaccessible false makes access errors throw so the caller can
        // retry.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false
        };

        string? ownershipMarkerPath = null;
        foreach (var entry in new DirectoryInfo(current).EnumerateFileSystemInfos("*", options))
        {
            var entryPath = Path.GetFullPath(entry.FullName);
            if (!entryPath.StartsWith(ownedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Cleanup encountered an entry outside the owned temporary directory.");

            if (string.Equals(current, ownedRoot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(entry.Name, CleanupMarkerFileName, StringComparison.OrdinalIgnoreCase))
            {
                // Keep the ownership marker until everything else is gone so an
                // interrupted cleanup can still be recognized as application-owned.
                ownershipMarkerPath = entryPath;
                continue;
            }

            var attributes = entry.Attributes;
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Deleting a directory link non-recursively removes the link itself, leaving its
                // target untouched.
                if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(entryPath, false);
                else File.Delete(entryPath);
            }
            else if ((attributes & FileAttributes.Directory) != 0)
            {
                DeleteOwnedTreeWithoutFollowingReparsePoints(entryPath, ownedRoot);
            }
            else
            {
                // The read-only flag is cleared first because File.Delete fails on read-only
                // files.
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(entryPath, attributes & ~FileAttributes.ReadOnly);
                File.Delete(entryPath);
            }
        }

        // At the root, the marker must still exist and must not be a reparse point before it is
        // removed; otherwise the job is left in place.
        if (string.Equals(current, ownedRoot, StringComparison.OrdinalIgnoreCase))
        {
            if (ownershipMarkerPath is null || !File.Exists(ownershipMarkerPath) ||
                (File.GetAttributes(ownershipMarkerPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Cleanup ownership marker disappeared before the job could be removed.");
            File.Delete(ownershipMarkerPath);
        }
        // Non-recursive delete, which fails if anything is still left in the directory.
        Directory.Delete(current, false);
    }

    /// <summary>
    /// The caller must hold JournalLock. An empty list deletes the file. Otherwise entries are
    /// validated, sorted by creation time, size-checked and written to a unique temporary file in
    /// the same folder with write-through. They are then swapped in by File.Replace or File.Move,
    /// so the journal is replaced in one step rather than rewritten in place.
    /// </summary>
    private static void WriteJournalUnsafe(List<OnlineCleanupJournalEntry> entries)
    {
        if (entries.Count == 0)
        {
            if (File.Exists(CleanupJournalPath)) File.Delete(CleanupJournalPath);
            return;
        }
        if (entries.Count > MaximumJournalEntries ||
            entries.Any(entry => !IsValidJobId(entry.JobId) || !IsValidNonce(entry.Nonce)))
            throw new InvalidDataException("Refusing to write an invalid cleanup journal.");

        var directory = Path.GetDirectoryName(CleanupJournalPath)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory,
            $".{Path.GetFileName(CleanupJournalPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(
                entries.OrderBy(entry => entry.CreatedUtc).ToList(), CleanupJson);
            if (bytes.Length > MaximumJournalBytes)
                throw new InvalidDataException("The cleanup journal is too large.");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(CleanupJournalPath)) File.Replace(temporary, CleanupJournalPath, null, true);
            else File.Move(temporary, CleanupJournalPath);
        }
        finally
        {
            // Removes the temporary file if serialization or writing failed before the swap.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Moves the journal aside under a unique timestamped name, and deletes it if the move fails;
    /// all errors are swallowed.
    /// </summary>
    private static void QuarantineRejectedJournalUnsafe()
    {
        if (!File.Exists(CleanupJournalPath)) return;
        var rejected = $"{CleanupJournalPath}.rejected-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        try { File.Move(CleanupJournalPath, rejected, overwrite: false); }
        catch { try { File.Delete(CleanupJournalPath); } catch { } }
    }

    /// <summary>
    /// Exactly 32 hex digits in either case, the format Guid "N" produces.
    /// </summary>
    private static bool IsValidJobId(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        Regex.IsMatch(value, "^[0-9a-f]{32}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Exactly 64 hex digits, the format of the generated nonce.
    /// </summary>
    private static bool IsValidNonce(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        Regex.IsMatch(value, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Decodes both hex strings and compares the bytes in fixed time. Bad hex or different lengths
    /// give false.
    /// </summary>
    private static bool FixedTimeHexEquals(string left, string right)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(left), Convert.FromHexString(right));
        }
        catch { return false; }
    }

    /// <summary>
    /// Default bundled resolver location; in this code it is used only for the diagnostic log when
    /// no path is supplied.
    /// </summary>
    private static string ResolveResolver() => Path.Combine(AppContext.BaseDirectory, "Tools", "yt-dlp.exe");

    private static string ResolveScriptRuntime() => Path.Combine(AppContext.BaseDirectory, "Tools", "deno.exe");
}
