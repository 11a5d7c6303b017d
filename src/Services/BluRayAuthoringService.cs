/*
 * Turns a queue of media items into a Blu-ray BDMV folder, an ISO image, or both. AuthorAsync
 * validates the request and expands items into titles, then encodes each title with ffmpeg into a
 * private local staging directory. It writes a tsMuxeR meta file and runs tsMuxeR once for each
 * requested output, then copies the results into a marker-owned transaction directory beside the
 * destination and moves them into place under unique names. Progress runs from 2 to 78 for
 * encoding, 80 to 90 for the folder and 91 to 98 for the ISO. Each run also builds a path-redacted
 * diagnostic log, which is saved to app data and attached to any exception that escapes.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class BluRayAuthoringService
{
    /// <summary>
    /// Matches a drive-letter prefix (C:\ or C:/) or a UNC prefix, then everything up to a quote,
    /// semicolon, comma or line break. RedactDiagnosticText replaces each match with
    /// "&lt;path&gt;". For example, "open C:\Media\a.mkv, failed" becomes "open &lt;path&gt;,
    /// failed".
    /// </summary>
    private static readonly Regex WindowsPathRegex = new(@"(?i)(?:[a-z]:[\\/]|\\\\)[^'"";\r\n,]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Marker file written inside every directory this class creates. It holds a random
    /// 48-character hex nonce that TryDeleteOwnedDirectory rereads before deleting anything.
    /// </summary>
    private const string JobMarkerName = ".fvc-owner";
    /// <summary>
    /// Marker in the shared staging root. Its content must equal RootMarkerValue exactly, or
    /// EnsureOwnedStagingRoot refuses the root.
    /// </summary>
    private const string RootMarkerName = ".fvc-root-owner";
    private const string RootMarkerValue = "FreeVideoConverter/BluRayStaging/v2";
    /// <summary>
    /// Guards _activeProcess, which CancelActive and RunTsMuxerAsync both read and write.
    /// </summary>
    private readonly object _processGate = new();
    private readonly FfmpegLocator _ffmpeg;
    private readonly DiscToolLocator _tools;
    private readonly BluRayAuthoringFaultInjection _faults;
    /// <summary>
    /// The running tsMuxeR process, if any. The ffmpeg encodes never set it, so CancelActive cannot
    /// stop them; those stop through the cancellation token instead.
    /// </summary>
    private Process? _activeProcess;
    /// <summary>
    /// Cached hex SHA-256 of the tsMuxeR executable. It is filled on the first successful read
    /// only.
    /// </summary>
    private string? _tsMuxerSha256;
    /// <summary>
    /// When non-blank, ResolveStagingRoot returns this path directly instead of probing the temp
    /// and app-data candidates.
    /// </summary>
    internal static string? StagingRootOverrideForTests { get; set; }
    internal static string StagingRootForTests => ResolveStagingRoot();

    public BluRayAuthoringService(FfmpegLocator ffmpeg, DiscToolLocator tools)
        : this(ffmpeg, tools, BluRayAuthoringFaultInjection.None)
    {
    }

    /// <summary>
    /// The public constructor passes BluRayAuthoringFaultInjection.None. This overload lets callers
    /// make the _faults.Hit calls and the Fail* flags trigger at chosen points.
    /// </summary>
    internal BluRayAuthoringService(FfmpegLocator ffmpeg, DiscToolLocator tools, BluRayAuthoringFaultInjection faults)
    {
        _ffmpeg = ffmpeg;
        _tools = tools;
        _faults = faults;
    }

    public event EventHandler<BluRayAuthoringProgress>? ProgressChanged;

    /// <summary>
    /// Kills the whole tsMuxeR process tree under the gate, so it cannot race with RunTsMuxerAsync
    /// swapping _activeProcess. Any exception from Kill or HasExited is swallowed.
    /// </summary>
    public void CancelActive()
    {
        lock (_processGate)
        {
            try
            {
                if (_activeProcess is { HasExited: false })
                {
                    _activeProcess.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // The exited process may already have disappeared.
            }
        }
    }

    /// <summary>
    /// Orchestrates the whole run. Validation and the output-drive check happen before any staging
    /// is created. Every exception that escapes after staging exists carries "BluRayDiagnosticPath"
    /// and "BluRayDiagnosticLog" in its Data, and the local work directory is always attempted for
    /// deletion in finally.
    /// </summary>
    public async Task<BluRayAuthoringResult> AuthorAsync(
        IReadOnlyList<MediaItem> sourceItems,
        BluRayAuthoringOptions options,
        CancellationToken cancellationToken)
    {
        _ffmpeg.EnsureAvailable();
        _tools.EnsureAvailable();
        ValidateRequest(sourceItems, options);
        var titles = ExpandTitles(sourceItems);
        var outputDirectory = Path.GetFullPath(options.OutputDirectory);
        Directory.CreateDirectory(outputDirectory);
        // The directory is created first, so Path.GetPathRoot sees a full, existing path.
        EnsureReadyOutput(outputDirectory);
        var safeTitle = SanitizeFileName(options.DiscTitle, "My Video Blu-ray");
        // The work directory lives under the shared staging root, not the output folder, so
        // encodes and tsMuxeR work on a short local fixed-drive path.
        var work = CreateLocalWorkDirectory();
        _faults.Hit(BluRayFaultPoint.LocalStagingCreated);
        var diagnostics = new StringBuilder();
        diagnostics.AppendLine("Diagnostic schema: free-video-converter.bluray/v2");
        diagnostics.AppendLine($"Session: {Guid.NewGuid():N}");
        diagnostics.AppendLine($"Started UTC: {DateTimeOffset.UtcNow:O}");
        diagnostics.AppendLine($"Titles: {titles.Count}; Capacity: {options.Capacity}; Quality: {options.Quality}; FullHD: {options.FullHd}");
        // The output path is written only as a placeholder; only the length of the staging path is
        // logged.
        diagnostics.AppendLine("User output directory: <redacted-output-directory>");
        diagnostics.AppendLine($"Local staging root length: {work.Path.Length}");
        try
        {
            // Each title counts at least one tick. This keeps the total above zero, so
            // ResolveVideoBitrate always divides by a positive number of seconds.
            var totalDuration = TimeSpan.FromTicks(titles.Sum(title => Math.Max(1L, title.Duration.Ticks)));
            var bitrate = ResolveVideoBitrate(options, totalDuration);
            diagnostics.AppendLine($"Requested video bitrate: {bitrate} kbps");
            var encodedDirectory = Path.Combine(work.Path, "t");
            Directory.CreateDirectory(encodedDirectory);
            var conversion = new ConversionService(_ffmpeg);
            int currentTitle = 0;
            conversion.ProgressChanged += (_, progress) =>
            {
                // The lambda reads currentTitle as the loop changes it, so the titles share the 2
                // to 78 range equally. For example, with 4 titles, title index 1 at 50% gives 2 +
                // (1.5 / 4) * 76 = 30.5.
                var overall = 2.0 + ((currentTitle + progress.Percent / 100.0) / titles.Count) * 76.0;
                Raise(overall,
                    T("Encoding Blu-ray title {0} of {1}", currentTitle + 1, titles.Count),
                    progress.Message);
            };
            var encoded = new List<string>();
            for (currentTitle = 0; currentTitle < titles.Count; currentTitle++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Encoded titles are named 001.mkv, 002.mkv and so on. WriteMeta joins them in
                // this list order, which also matches the order of the chapter starts.
                var output = Path.Combine(encodedDirectory, $"{currentTitle + 1:000}.mkv");
                var job = FfmpegCommandBuilder.BuildBluRayTitle(titles[currentTitle].Media, output, options.FullHd, bitrate);
                var result = await conversion.ExecuteCustomJobAsync(job, titles[currentTitle].Media, cancellationToken,
                    "Encoding Blu-ray title",
                    $"Blu-ray title {currentTitle + 1}/{titles.Count}");
                diagnostics.AppendLine(result.DiagnosticLog);
                // A job that reports no output path stops the run instead of leaving a gap in the
                // title list.
                encoded.Add(result.OutputPath ?? throw new InvalidDataException(T("A Blu-ray title was not created.")));
            }
            var chapterStarts = BuildChapterStarts(titles);
            var metaPath = Path.Combine(work.Path, "p.meta");
            // ValidateRequest has already rejected mixed audio, so this flag is true only when
            // every item has audio and false only when none do.
            WriteMeta(metaPath, encoded, sourceItems.All(item => item.HasAudio), safeTitle, chapterStarts);
            string? temporaryFolder = null;
            string? temporaryIso = null;
            long authoredBytes = 0;
            // authoredBytes sums only the folder's files. It stays 0 when only an ISO is
            // requested.
            if (options.CreateFolder)
            {
                _faults.Hit(BluRayFaultPoint.BeforeFolderAuthoring);
                temporaryFolder = Path.Combine(work.Path, "b");
                Raise(80, T("Authoring BDMV folder"), T("Creating Blu-ray playlists and transport streams"));
                // The same meta file drives both tsMuxeR runs; only the output path and the
                // progress range differ.
                await RunTsMuxerAsync(metaPath, temporaryFolder, 80, 90, "tsmuxer.folder", titles.Count, diagnostics, cancellationToken);
                ValidateBluRayFolder(temporaryFolder);
                authoredBytes = Directory.EnumerateFiles(temporaryFolder, "*", SearchOption.AllDirectories)
                    .Sum(path => new FileInfo(path).Length);
            }
            if (options.CreateIso)
            {
                _faults.Hit(BluRayFaultPoint.BeforeIsoAuthoring);
                temporaryIso = Path.Combine(work.Path, "d.iso");
                Raise(91, T("Creating Blu-ray ISO image"), T("Writing a UDF 2.50 disc image"));
                await RunTsMuxerAsync(metaPath, temporaryIso, 91, 98, "tsmuxer.iso", titles.Count, diagnostics, cancellationToken);
                ValidateIso(temporaryIso);
            }
            // This is the last point before anything is written to the user's folder, so a late
            // cancel leaves the output untouched.
            cancellationToken.ThrowIfCancellationRequested();
            var commit = await CommitPreparedOutputsAsync(temporaryFolder, temporaryIso, outputDirectory, safeTitle, diagnostics, cancellationToken);
            diagnostics.AppendLine($"Commit outcome: Complete; folder={commit.Folder is not null}; iso={commit.Iso is not null}");
            if (!string.IsNullOrWhiteSpace(commit.CleanupWarning)) diagnostics.AppendLine("Cleanup warning: " + commit.CleanupWarning);
            diagnostics.AppendLine($"Completed UTC: {DateTimeOffset.UtcNow:O}");
            Raise(100, T("Blu-ray creation completed"), commit.Iso ?? commit.Folder ?? outputDirectory);
            var log = diagnostics.ToString();
            // PersistDiagnostics returns an empty string if saving fails, so logPath may be empty
            // even on success.
            var logPath = PersistDiagnostics(safeTitle, log);
            return new BluRayAuthoringResult(commit.Folder, commit.Iso, authoredBytes, chapterStarts.Count, log, logPath, BluRayCommitOutcome.Complete, commit.CleanupWarning, commit.PendingCleanupPath);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation logs only a timestamp, not the exception text. The bare throw keeps the
            // original exception and stack for the caller.
            diagnostics.AppendLine("Cancelled:");
            diagnostics.AppendLine($"Cancellation observed UTC: {DateTimeOffset.UtcNow:O}");
            var log = diagnostics.ToString();
            var logPath = PersistDiagnostics(safeTitle, log);
            ex.Data["BluRayDiagnosticPath"] = logPath;
            ex.Data["BluRayDiagnosticLog"] = log;
            throw;
        }
        catch (Exception ex)
        {
            diagnostics.AppendLine("Failure:");
            // Exception text goes through the path redactor, because messages and stack traces can
            // contain full user paths.
            diagnostics.AppendLine(RedactDiagnosticText(ex.ToString()));
            if (ex is BluRayCommitException commit)
            {
                // A partial commit records which stage failed and which outputs remain in the
                // user's folder, so the caller can show them before a retry.
                diagnostics.AppendLine($"Partial commit: stage={commit.CommitInfo.Stage}; folder={commit.CommitInfo.CommittedFolder is not null}; iso={commit.CommitInfo.CommittedIso is not null}; safeToRetry={commit.CommitInfo.SafeToRetry}");
                ex.Data["BluRayPartialCommit"] = commit.CommitInfo;
            }
            var log = diagnostics.ToString();
            var logPath = PersistDiagnostics(safeTitle, log);
            ex.Data["BluRayDiagnosticPath"] = logPath;
            ex.Data["BluRayDiagnosticLog"] = log;
            throw;
        }
        finally
        {
            // The boolean result is ignored; a work directory that cannot be deleted stays under
            // the staging root.
            TryDeleteOwnedDirectory(work);
        }
    }

    /// <summary>
    /// Test entry point. It normalizes the directory and title the same way AuthorAsync does, but
    /// with the fallback "Blu-ray" and a throwaway diagnostics buffer.
    /// </summary>
    internal Task<BluRayCommitResult> CommitPreparedOutputsForTestAsync(string? preparedFolder, string? preparedIso, string outputDirectory, string discTitle, CancellationToken cancellationToken)
        => CommitPreparedOutputsAsync(preparedFolder, preparedIso, Path.GetFullPath(outputDirectory), SanitizeFileName(discTitle, "Blu-ray"), new StringBuilder(), cancellationToken);

    /// <summary>
    /// Copies prepared outputs into a transaction directory inside the output folder, revalidates
    /// the copies and moves them out as the final names. If a later step fails, it moves
    /// already-committed outputs back into the transaction directory. It returns the committed
    /// paths plus any pending-cleanup warning.
    /// </summary>
    private async Task<BluRayCommitResult> CommitPreparedOutputsAsync(string? preparedFolder, string? preparedIso, string outputDirectory, string safeTitle, StringBuilder diagnostics, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        var requiredBytes = GetPreparedBytes(preparedFolder, preparedIso);
        var outputRoot = Path.GetPathRoot(outputDirectory) ?? throw new IOException(T("The output drive could not be determined."));
        // A network share (UNC root) has no drive letter for DriveInfo; copying there reports a full share itself.
        var free = outputRoot.StartsWith(@"\\", StringComparison.Ordinal) ? long.MaxValue : new DriveInfo(outputRoot).AvailableFreeSpace;
        // Requires the sum of the outputs plus a 64 MiB margin. For example, a 20 GB folder and a
        // 20 GB ISO need at least 40 GB + 64 MiB free. A UNC root reports long.MaxValue, so the
        // check always passes there.
        if (free < requiredBytes + 64L * 1024 * 1024)
        {
            throw new IOException(T("The output drive has too little free space to safely create both Blu-ray outputs."));
        }
        // The transaction directory is a ".fvc-br-" child of the output folder. The final moves
        // therefore go from a subfolder to its parent on the same volume.
        var transaction = CreateOwnedDirectory(outputDirectory, ".fvc-br-");
        var stagedFolder = preparedFolder is null ? null : Path.Combine(transaction.Path, "f");
        var stagedIso = preparedIso is null ? null : Path.Combine(transaction.Path, "d.iso");
        string? committedFolder = null;
        string? committedIso = null;
        // Records the last step reached ("copy", "folder-commit" or "iso-commit") for the failure
        // diagnostics and BluRayPartialCommitInfo.
        string stage = "copy";
        string? cleanupWarning = null;
        string? pendingCleanupPath = null;
        try
        {
            if (preparedFolder is not null)
            {
                await CopyDirectoryAsync(preparedFolder, stagedFolder!, cancellationToken);
                // The copy is validated again, so a copy that lost required files fails before
                // anything reaches its final name.
                ValidateBluRayFolder(stagedFolder!);
            }
            if (preparedIso is not null)
            {
                await CopyFileAsync(preparedIso, stagedIso!, cancellationToken);
                ValidateIso(stagedIso!);
            }
            _faults.Hit(BluRayFaultPoint.OutputTransactionStaged);
            cancellationToken.ThrowIfCancellationRequested();
            stage = "folder-commit";
            // The folder is committed before the ISO. A failure at "iso-commit" can therefore
            // leave a committed folder that the rollback below tries to undo.
            if (stagedFolder is not null) committedFolder = MoveDirectoryToAvailable(stagedFolder, outputDirectory, safeTitle + " Blu-ray");
            _faults.Hit(BluRayFaultPoint.FolderCommitted);
            cancellationToken.ThrowIfCancellationRequested();
            stage = "iso-commit";
            _faults.Hit(BluRayFaultPoint.BeforeIsoCommit);
            if (stagedIso is not null) committedIso = MoveFileToAvailable(stagedIso, outputDirectory, safeTitle, ".iso");
            _faults.Hit(BluRayFaultPoint.IsoCommitted);
        }
        catch (Exception ex)
        {
            // Rollback moves the ISO first, then the folder, into the transaction directory. A
            // null path or an already-missing file counts as rolled back. Anything moved there is
            // deleted with the transaction in finally.
            var isoRolledBack = TryRollbackFile(committedIso, Path.Combine(transaction.Path, "rollback.iso"), _faults.FailIsoRollback);
            if (isoRolledBack) committedIso = null;
            var folderRolledBack = TryRollbackDirectory(committedFolder, Path.Combine(transaction.Path, "rollback-folder"), _faults.FailFolderRollback);
            if (folderRolledBack) committedFolder = null;
            var partiallyCommitted = committedFolder is not null || committedIso is not null;
            diagnostics.AppendLine($"Commit failure: stage={stage}; partial={partiallyCommitted}; folderRollback={folderRolledBack}; isoRollback={isoRolledBack}; safeToRetry=True");
            // If any output is still in the user's folder, the error is wrapped with the
            // partial-commit details. Otherwise the original exception is rethrown unchanged.
            if (partiallyCommitted)
            {
                var info = new BluRayPartialCommitInfo(stage, committedFolder, committedIso, folderRolledBack, isoRolledBack, true);
                throw new BluRayCommitException(T("Blu-ray output was only partially committed. Existing files were preserved; review diagnostics before retrying."), info, ex);
            }
            throw;
        }
        finally
        {
            // Runs on success and on failure alike. The warning and pending path reach the caller
            // only through the returned result, that is, only when no exception escapes.
            if (_faults.FailTransactionCleanup || !TryDeleteOwnedDirectory(transaction))
            {
                pendingCleanupPath = transaction.Path;
                cleanupWarning = T("Blu-ray outputs were committed successfully, but temporary transaction cleanup is pending. Retry cleanup from diagnostics or a later session.");
                diagnostics.AppendLine("Transaction cleanup pending: ownedPath=<redacted-output-transaction>; recoverable=True");
            }
        }
        return new BluRayCommitResult(committedFolder, committedIso, cleanupWarning, pendingCleanupPath);
    }

    /// <summary>
    /// Runs tsMuxeR with the meta file and output path and maps its reported percentage onto the
    /// startPercent to endPercent range. It throws on a start failure or a non-zero exit. It always
    /// appends a diagnostics block, whatever the outcome.
    /// </summary>
    private async Task RunTsMuxerAsync(string metaPath, string outputPath, double startPercent, double endPercent, string stage, int titleCount, StringBuilder diagnostics, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo(_tools.TsMuxerPath)
        {
            WorkingDirectory = _tools.ToolDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each path as a single argument, so spaces in paths need no manual
        // quoting.
        startInfo.ArgumentList.Add(metaPath); startInfo.ArgumentList.Add(outputPath);
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stdout = new BoundedLineTail(80);
        var stderr = new BoundedLineTail(80);
        int? exitCode = null;
        var state = "not-started";
        try
        {
            if (!process.Start()) throw new InvalidOperationException(T("The Blu-ray authoring component could not start."));
            state = "running";
            // Published only after Start succeeds, so CancelActive never sees a process that has
            // not started.
            lock (_processGate) _activeProcess = process;
            // Token cancellation kills the tree directly. This also stops the readers, because the
            // pipes close when the process dies.
            using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
            // TsMuxeR emits useful status on both streams. Drain them concurrently
            // and retain only bounded, redacted diagnostics.
            var outputTask = ConsumeTsMuxerOutputAsync(process.StandardOutput, stdout, startPercent, endPercent);
            var errorTask = ConsumeTsMuxerOutputAsync(process.StandardError, stderr, startPercent, endPercent);
            try
            {
                await process.WaitForExitAsync(token);
                // The readers are awaited after exit, so the last progress lines and tails are
                // complete before the exit code is checked.
                await Task.WhenAll(outputTask, errorTask);
            }
            catch (OperationCanceledException ex)
            {
                // After a cancel, the code waits for the kill and the stream drain without the
                // token, so the process is gone and the tails are filled before the rethrow.
                // ExceptionDispatchInfo keeps the original stack.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                try { await process.WaitForExitAsync(CancellationToken.None); } catch { }
                try { await Task.WhenAll(outputTask, errorTask); } catch { }
                state = "cancelled";
                if (process.HasExited) exitCode = process.ExitCode;
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            exitCode = process.ExitCode;
            state = exitCode == 0 ? "completed" : "failed";
            if (exitCode != 0) throw new InvalidOperationException(T("Blu-ray authoring failed. Review the diagnostic log."));
        }
        finally
        {
            // The tool is identified by file name, size and hash. Arguments appear only as
            // placeholders, so no real paths enter the log.
            diagnostics.AppendLine($"--- stage={stage}; titles=1..{titleCount} ---");
            diagnostics.AppendLine($"tool.name={Path.GetFileName(_tools.TsMuxerPath)}");
            diagnostics.AppendLine($"tool.bytes={(File.Exists(_tools.TsMuxerPath) ? new FileInfo(_tools.TsMuxerPath).Length : 0)}");
            diagnostics.AppendLine($"tool.sha256={GetTsMuxerSha256()}");
            diagnostics.AppendLine("arguments=<path:.meta> <path:output>");
            diagnostics.AppendLine($"state={state}");
            diagnostics.AppendLine($"exit.code={(exitCode?.ToString(CultureInfo.InvariantCulture) ?? "unavailable")}");
            stdout.AppendTo(diagnostics, "stdout.tail"); stderr.AppendTo(diagnostics, "stderr.tail");
            // Cleared only if it is still this process, so a newer run's registration is not wiped
            // out.
            lock (_processGate) if (ReferenceEquals(_activeProcess, process)) _activeProcess = null;
        }
    }

    /// <summary>
    /// Reads lines until end of stream, storing each redacted line in the tail. For "Processing
    /// 42.5% complete" the last token before the marker is "42.5". With a range of 80 to 90 this
    /// raises 80 + 0.425 * 10 = 84.25. An index of -1 (no marker) or 0 (nothing before it) is
    /// skipped.
    /// </summary>
    private async Task ConsumeTsMuxerOutputAsync(StreamReader reader, BoundedLineTail tail, double startPercent, double endPercent)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            var safeLine = RedactDiagnosticText(line);
            tail.Add(safeLine);
            var marker = "% complete";
            var index = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index <= 0) continue;
            // The number is parsed from the raw line, but the redacted line is what gets reported.
            var token = line[..index].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            if (token is not null && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                Raise(startPercent + Math.Clamp(value, 0, 100) / 100.0 * (endPercent - startPercent),
                    T("Authoring Blu-ray"), safeLine);
            }
        }
    }

    /// <summary>
    /// Keeps the newest capacity lines in FIFO order and drops the oldest when full. Lines over
    /// 2048 characters are cut and end with an ellipsis. AppendTo writes them between "name.begin"
    /// and "name.end".
    /// </summary>
    private sealed class BoundedLineTail(int capacity)
    {
        private readonly Queue<string> _lines = new();
        public void Add(string line) { if (_lines.Count == capacity) _lines.Dequeue(); _lines.Enqueue(line.Length <= 2048 ? line : line[..2048] + "…"); }
        public void AppendTo(StringBuilder target, string name) { target.AppendLine(name + ".begin"); foreach (var line in _lines) target.AppendLine(line); target.AppendLine(name + ".end"); }
    }

    /// <summary>
    /// A failed read returns "unavailable:" plus the exception type name and is not cached, so the
    /// next call tries again.
    /// </summary>
    private string GetTsMuxerSha256()
    {
        if (_tsMuxerSha256 is not null) return _tsMuxerSha256;
        try
        {
            using var stream = new FileStream(_tools.TsMuxerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return _tsMuxerSha256 = Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) { return "unavailable:" + ex.GetType().Name; }
    }

    private static void ValidateRequest(IReadOnlyList<MediaItem> sourceItems, BluRayAuthoringOptions options)
    {
        // The checks run in this order, so the first broken rule decides which message the user
        // sees.
        if (sourceItems.Count == 0) throw new InvalidOperationException(T("Add at least one video before creating a Blu-ray."));
        if (sourceItems.Any(item => !item.HasVideo)) throw new InvalidOperationException(T("Blu-ray requires every queued item to contain video or an image."));
        if (!options.CreateFolder && !options.CreateIso) throw new InvalidOperationException(T("Choose a Blu-ray folder, ISO image, or both."));
        // Rejected because WriteMeta declares one audio track across all titles, and that only
        // works if every title has audio or none does.
        if (sourceItems.Select(item => item.HasAudio).Distinct().Count() > 1) throw new InvalidOperationException(T("For Blu-ray, use clips that either all contain audio or are all silent."));
        if (string.IsNullOrWhiteSpace(options.OutputDirectory)) throw new InvalidOperationException(T("Choose an output folder."));
    }

    private static void EnsureReadyOutput(string outputDirectory)
    {
        var rootPath = Path.GetPathRoot(outputDirectory) ?? throw new IOException(T("The output drive could not be determined."));
        // UNC shares skip the ready check, since DriveInfo needs a drive root.
        if (rootPath.StartsWith(@"\\", StringComparison.Ordinal)) return;
        var root = new DriveInfo(rootPath);
        if (!root.IsReady) throw new IOException(T("The output drive is not ready."));
    }

    private sealed record BluRayTitle(MediaItem Media, TimeSpan Duration);

    /// <summary>
    /// Each segment becomes its own title. An item without segments becomes one title over its trim
    /// range. If the range is empty or reversed, it becomes five seconds from the start. For
    /// example, TrimStart 10 s with a Duration of 0 gives 10 s to 15 s.
    /// </summary>
    private static List<BluRayTitle> ExpandTitles(IReadOnlyList<MediaItem> items)
    {
        var titles = new List<BluRayTitle>();
        foreach (var item in items)
        {
            if (item.Segments.Count > 0)
            {
                titles.AddRange(item.Segments.Select(segment => new BluRayTitle(item.CreateSegmentVariant(segment), segment.Duration)));
            }
            else
            {
                var start = item.TrimStart ?? TimeSpan.Zero;
                var end = item.TrimEnd ?? item.Duration;
                if (end <= start) end = start + TimeSpan.FromSeconds(5);
                titles.Add(new BluRayTitle(item.CreateSegmentVariant(new MediaSegment { Name = item.Title, Start = start, End = end }), end - start));
            }
        }
        return titles;
    }

    /// <summary>
    /// Cumulative start times taken from the planned title durations. For example, titles of 60 s,
    /// 90 s and 30 s give chapters at 0, 60 s and 150 s.
    /// </summary>
    private static List<TimeSpan> BuildChapterStarts(IReadOnlyList<BluRayTitle> titles)
    {
        var starts = new List<TimeSpan>();
        var cursor = TimeSpan.Zero;
        foreach (var title in titles)
        {
            starts.Add(cursor);
            cursor += title.Duration;
        }
        return starts;
    }

    private static int ResolveVideoBitrate(BluRayAuthoringOptions options, TimeSpan duration)
    {
        // High and Standard fix the rate. Any other quality is sized to the disc.
        var fixedRate = options.Quality switch { BluRayQuality.High => 25000, BluRayQuality.Standard => 15000, _ => 0 };
        var capacity = options.Capacity == BluRayCapacity.Bd50 ? 46_600_000_000.0 : 23_300_000_000.0;
        // Capacity is in bytes. The calculation uses 94% of the disc, converts it to kbps over the
        // duration, and leaves 640 kbps for audio. For example, a BD25 with 7200 s gives 23.3e9 *
        // 8 * 0.94 / 7200 / 1000 - 640, which is 23695 kbps.
        var available = duration.TotalSeconds <= 0 ? 20000 : (int)Math.Floor(capacity * 8 * 0.94 / duration.TotalSeconds / 1000 - 640);
        var bitrate = fixedRate == 0 ? Math.Clamp(available, 5000, 25000) : fixedRate;
        // The fit check allows 98% of the disc. At 7200 s on a BD25, High (25000 kbps) needs
        // 23.08e9 bytes against a limit of 22.83e9 and throws. Automatic at 23695 kbps needs
        // 21.90e9 and passes.
        if (duration.TotalSeconds * (bitrate + 640) * 1000 / 8 > capacity * .98)
        {
            throw new InvalidOperationException(T("The selected quality will not fit this Blu-ray capacity. Choose Automatic, Standard, or dual layer."));
        }
        if (available < 5000) throw new InvalidOperationException(T("This project is too long for acceptable Blu-ray quality at the selected capacity."));
        return bitrate;
    }

    private static void WriteMeta(string path, IReadOnlyList<string> files, bool hasAudio, string title, IReadOnlyList<TimeSpan> chapters)
    {
        // tsMuxeR's '+' syntax concatenates the encoded files into one stream. Paths use forward
        // slashes and each one is quoted.
        var videoFiles = string.Join('+', files.Select(file => "\"" + file.Replace('\\', '/') + "\""));
        // Chapter times use the invariant hh:mm:ss.fff format and are separated by ';' for
        // --custom-chapters.
        var chapterList = string.Join(';', chapters.Select(value => value.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture)));
        var lines = new List<string>
        {
            "MUXOPT --blu-ray --label=" + SanitizeVolumeLabel(title) + " --custom-chapters=" + chapterList,
            "V_MPEG4/ISO/AVC, " + videoFiles + ", track=1, insertSEI, contSPS",
        };
        // The audio line reads the same concatenated files as the video, using track 2 of each.
        if (hasAudio) lines.Add("A_AC3, " + videoFiles + ", track=2, default");
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    private static void ValidateBluRayFolder(string root)
    {
        // Only the presence of these five files is checked, not their contents.
        foreach (var required in new[] { "BDMV/index.bdmv", "BDMV/MovieObject.bdmv", "BDMV/PLAYLIST/00000.mpls", "BDMV/CLIPINF/00000.clpi", "BDMV/STREAM/00000.m2ts" })
        {
            if (!File.Exists(Path.Combine(root, required.Replace('/', Path.DirectorySeparatorChar)))) throw new InvalidDataException(T("The BDMV folder did not pass final validation."));
        }
    }

    private static void ValidateIso(string path)
    {
        // Any ISO smaller than 1 MiB, or a missing one, is treated as a failed authoring run.
        if (!File.Exists(path) || new FileInfo(path).Length < 1024 * 1024)
            throw new InvalidDataException(T("The Blu-ray ISO image did not pass final validation."));
    }

    private static OwnedDirectory CreateLocalWorkDirectory()
    {
        var baseDirectory = ResolveStagingRoot();
        EnsureOwnedStagingRoot(baseDirectory);
        return CreateOwnedDirectory(baseDirectory, "j-");
    }

    /// <summary>
    /// Candidates are tried shortest first. One is accepted only if it sits on a fixed drive and
    /// its full path is under 180 characters. Any exception while probing a candidate moves on to
    /// the next one.
    /// </summary>
    private static string ResolveStagingRoot()
    {
        if (!string.IsNullOrWhiteSpace(StagingRootOverrideForTests))
            return Path.GetFullPath(StagingRootOverrideForTests);
        var candidates = new[]
        {
            Path.Combine(Path.GetTempPath(), "FVC-BR"),
            AppDataPaths.UnderProduct("Staging", "BluRay")
        }.OrderBy(path => path.Length);
        foreach (var candidate in candidates)
        {
            try
            {
                var full = Path.GetFullPath(candidate);
                var root = Path.GetPathRoot(full);
                if (root is not null && new DriveInfo(root).DriveType == DriveType.Fixed && full.Length < 180) return full;
            }
            catch { }
        }
        throw new IOException(T("A short local Blu-ray staging directory is not available."));
    }

    private static void EnsureOwnedStagingRoot(string root)
    {
        Directory.CreateDirectory(root);
        RejectReparsePoint(root);
        var marker = Path.Combine(root, RootMarkerName);
        try
        {
            // CreateNew writes the marker only when none exists. An existing marker shows up as an
            // IOException, which is ignored here and then checked by content below.
            using var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            var bytes = new UTF8Encoding(false).GetBytes(RootMarkerValue);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        catch (IOException) when (File.Exists(marker))
        {
        }
        // The content must match exactly, so a pre-existing directory holding some other marker is
        // refused rather than adopted.
        if (!File.Exists(marker) || !File.ReadAllText(marker).Equals(RootMarkerValue, StringComparison.Ordinal))
            throw new IOException(T("The Blu-ray staging root could not be verified as application-owned."));
    }

    /// <summary>
    /// Captures what TryDeleteOwnedDirectory re-verifies before deleting: the directory's parent,
    /// its name prefix, and the marker path and content.
    /// </summary>
    private sealed record OwnedDirectory(string Path, string MarkerPath, string Nonce, string ExpectedParent, string Prefix);

    internal sealed record BluRayCommitResult(string? Folder, string? Iso, string? CleanupWarning = null, string? PendingCleanupPath = null);

    /// <summary>
    /// Up to 20 tries, each with a name of the prefix plus 12 hex characters from a GUID. The
    /// marker is written with CreateNew, so an existing directory that already has a marker fails
    /// the try. The candidate is then removed only if empty.
    /// </summary>
    private static OwnedDirectory CreateOwnedDirectory(string parent, string prefix)
    {
        RejectReparsePoint(parent);
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var candidate = Path.Combine(parent, prefix + Guid.NewGuid().ToString("N")[..12]);
            try
            {
                Directory.CreateDirectory(candidate);
                RejectReparsePoint(candidate);
                // 24 random bytes give a 48-character hex nonce. TryRecoverPendingCleanup relies
                // on exactly this length and alphabet.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                var marker = Path.Combine(candidate, JobMarkerName);
                using (var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    var bytes = new UTF8Encoding(false).GetBytes(nonce);
                    stream.Write(bytes);
                    stream.Flush(flushToDisk: true);
                }
                return new OwnedDirectory(candidate, marker, nonce, Path.GetFullPath(parent), prefix);
            }
            catch (IOException) when (Directory.Exists(candidate)) { try { Directory.Delete(candidate, recursive: false); } catch { } }
        }
        throw new IOException(T("A unique Blu-ray transaction directory could not be created."));
    }

    /// <summary>
    /// Deletes a transaction directory left behind by a failed cleanup. A blank or missing path
    /// counts as done. The path is refused unless its name starts with ".fvc-br-", it is not a
    /// reparse point, and its marker holds a 48-character hex string. Ownership is then rebuilt
    /// from the path's own parent and the marker's content.
    /// </summary>
    public static bool TryRecoverPendingCleanup(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        try
        {
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full)) return true;
            var parent = Path.GetDirectoryName(full);
            if (parent is null || !Path.GetFileName(full).StartsWith(".fvc-br-", StringComparison.Ordinal)) return false;
            var marker = Path.Combine(full, JobMarkerName);
            if (!File.Exists(marker) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return false;
            var nonce = File.ReadAllText(marker);
            if (nonce.Length != 48 || !nonce.All(Uri.IsHexDigit)) return false;
            return TryDeleteOwnedDirectory(new OwnedDirectory(full, marker, nonce, Path.GetFullPath(parent), ".fvc-br-"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true if the directory is already gone. Returns false if the parent, prefix, marker
    /// content or reparse attribute does not match. Otherwise it makes up to three delete passes;
    /// IO and access errors on the first two passes retry, and the third failure falls to the outer
    /// catch and returns false.
    /// </summary>
    private static bool TryDeleteOwnedDirectory(OwnedDirectory owned)
    {
        try
        {
            if (!Directory.Exists(owned.Path)) return true;
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(owned.Path)), owned.ExpectedParent, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(owned.Path).StartsWith(owned.Prefix, StringComparison.Ordinal) ||
                !File.Exists(owned.MarkerPath) ||
                !File.ReadAllText(owned.MarkerPath).Equals(owned.Nonce, StringComparison.Ordinal) ||
                (File.GetAttributes(owned.Path) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    DeleteTreeWithoutFollowingReparsePoints(owned.Path);
                    return !Directory.Exists(owned.Path);
                }
                catch (IOException) when (attempt < 2) { }
                catch (UnauthorizedAccessException) when (attempt < 2) { }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Reparse entries are removed as links and never entered, so nothing outside the tree is
    /// touched. Read-only files are cleared first, because File.Delete would fail on them.
    /// </summary>
    private static void DeleteTreeWithoutFollowingReparsePoints(string root)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(root))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(path, recursive: false);
                else File.Delete(path);
            }
            else if ((attributes & FileAttributes.Directory) != 0)
            {
                DeleteTreeWithoutFollowingReparsePoints(path);
            }
            else
            {
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                File.Delete(path);
            }
        }
        Directory.Delete(root, recursive: false);
    }

    /// <summary>
    /// Walks the tree with an explicit stack and rejects any reparse directory or file. Because
    /// files are copied with CreateNew, an existing destination file stops the copy.
    /// </summary>
    private static async Task CopyDirectoryAsync(string source, string destination, CancellationToken token)
    {
        RejectReparsePoint(source);
        Directory.CreateDirectory(destination);
        var pending = new Stack<(string From, string To)>();
        pending.Push((source, destination));
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var current = pending.Pop();
            foreach (var directory in Directory.EnumerateDirectories(current.From))
            {
                token.ThrowIfCancellationRequested();
                RejectReparsePoint(directory);
                var target = Path.Combine(current.To, Path.GetFileName(directory));
                Directory.CreateDirectory(target);
                pending.Push((directory, target));
            }
            foreach (var file in Directory.EnumerateFiles(current.From))
            {
                token.ThrowIfCancellationRequested();
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(T("Blu-ray staging contains an unsafe reparse point."));
                await CopyFileAsync(file, Path.Combine(current.To, Path.GetFileName(file)), token);
            }
        }
    }

    private static async Task CopyFileAsync(string source, string destination, CancellationToken token)
    {
        // 128 KiB buffers with sequential-scan hints. The output uses write-through and CreateNew,
        // so nothing at the destination is overwritten.
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);
        await input.CopyToAsync(output, 128 * 1024, token);
        await output.FlushAsync(token);
    }

    private static long GetPreparedBytes(string? folder, string? iso)
    {
        long bytes = 0;
        // Checked addition turns a size overflow into an OverflowException instead of a wrapped
        // total.
        if (folder is not null) foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) bytes = checked(bytes + new FileInfo(file).Length);
        if (iso is not null) bytes = checked(bytes + new FileInfo(iso).Length);
        return bytes;
    }

    /// <summary>
    /// Tries "Name", then "Name (2)", up to "Name (10000)". A name that appears between the
    /// existence check and the move is skipped. Any other IOException propagates.
    /// </summary>
    private static string MoveDirectoryToAvailable(string source, string parent, string name)
    {
        for (var number = 1; number <= 10_000; number++)
        {
            var suffix = number == 1 ? string.Empty : $" ({number})";
            var target = Path.Combine(parent, name + suffix);
            if (Directory.Exists(target) || File.Exists(target)) continue;
            try { Directory.Move(source, target); return target; }
            catch (IOException) when (Directory.Exists(target) || File.Exists(target)) { continue; }
        }
        throw new IOException(T("A unique Blu-ray folder name could not be reserved."));
    }

    /// <summary>
    /// Same numbering scheme with the extension after the suffix, for example "Title.iso", then
    /// "Title (2).iso".
    /// </summary>
    private static string MoveFileToAvailable(string source, string parent, string name, string extension)
    {
        for (var number = 1; number <= 10_000; number++)
        {
            var suffix = number == 1 ? string.Empty : $" ({number})";
            var target = Path.Combine(parent, name + suffix + extension);
            if (Directory.Exists(target) || File.Exists(target)) continue;
            try { File.Move(source, target); return target; }
            catch (IOException) when (Directory.Exists(target) || File.Exists(target)) { continue; }
        }
        throw new IOException(T("A unique Blu-ray ISO name could not be reserved."));
    }

    /// <summary>
    /// A null path means nothing was committed, so it counts as rolled back. An injected failure
    /// returns false without touching the disk.
    /// </summary>
    private static bool TryRollbackDirectory(string? committedPath, string rollbackPath, bool injectFailure)
    {
        if (committedPath is null) return true;
        if (injectFailure) return false;
        try { if (!Directory.Exists(committedPath)) return true; Directory.Move(committedPath, rollbackPath); return true; }
        catch { return false; }
    }

    private static bool TryRollbackFile(string? committedPath, string rollbackPath, bool injectFailure)
    {
        if (committedPath is null) return true;
        if (injectFailure) return false;
        try { if (!File.Exists(committedPath)) return true; File.Move(committedPath, rollbackPath); return true; }
        catch { return false; }
    }

    private static void RejectReparsePoint(string path)
    {
        // Checked on the path itself, so a junction or symbolic link used as a staging or output
        // directory throws before anything is written through it.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(T("Blu-ray staging contains an unsafe reparse point."));
    }

    /// <summary>
    /// Invalid characters become '_', surrounding spaces and trailing dots are removed, and the
    /// result is capped at 64 characters. For example, "A/B." becomes "A_B". Blank input or an
    /// all-removed result falls back to the given default.
    /// </summary>
    private static string SanitizeFileName(string? value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((string.IsNullOrWhiteSpace(value) ? fallback : value.Trim())
            .Select(character => invalid.Contains(character) ? '_' : character)
            .ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe[..Math.Min(64, safe.Length)];
    }

    private static string SanitizeVolumeLabel(string value)
    {
        // Upper-cases the title, turns every non-letter-or-digit into '_', trims underscores at
        // the ends and caps the result at 32 characters. For example, "My Video" becomes
        // "MY_VIDEO". An empty result falls back to "FVC_BLURAY".
        var safe = new string(value.ToUpperInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "FVC_BLURAY" : safe[..Math.Min(32, safe.Length)];
    }

    /// <summary>
    /// The log name is a UTC timestamp plus the title. It is written to a uniquely named ".partial"
    /// file first and then moved, so a finished log file is always complete. Any failure returns an
    /// empty string instead of throwing.
    /// </summary>
    private static string PersistDiagnostics(string title, string content)
    {
        try
        {
            var directory = AppDataPaths.UnderProduct("Logs", "BluRay");
            Directory.CreateDirectory(directory);
            var safeTitle = SanitizeFileName(title, "BluRay");
            var stamp = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{safeTitle}.log";
            var target = OutputPathService.CreateAvailablePath(directory, Path.GetFileNameWithoutExtension(stamp), ".log");
            var temporary = target + $".{Guid.NewGuid():N}.partial";
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            File.Move(temporary, target);
            return target;
        }
        catch { return string.Empty; }
    }

    private static string RedactDiagnosticText(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return WindowsPathRegex.Replace(value, "<path>");
    }

    /// <summary>
    /// The percentage is clamped to 0 to 100 before subscribers see it, which caps any overshoot
    /// from the progress formulas above.
    /// </summary>
    private void Raise(double percent, string phase, string detail) => ProgressChanged?.Invoke(this,
        new BluRayAuthoringProgress(Math.Clamp(percent, 0, 100), phase, detail));

    /// <summary>
    /// Looks up the English text in the current localization and formats it with the given
    /// arguments.
    /// </summary>
    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
