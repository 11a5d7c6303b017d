/*
 * Manages the two output files of a command-line run. Create resolves both paths, rejects equal or
 * existing ones and opens the progress file for exclusive creation. CliProgressWriter appends one
 * JSON line per call under a lock, and ignores further lines once its completed line is written.
 * CliReportFile writes the report to a temporary sibling and renames it into place without
 * overwriting. CliFailureReportSession reuses that publishing step when a run fails before a
 * session exists, and then adds a progress file holding only the completed line if that path is
 * free.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace FreeVideoConverter.Diagnostics;

/// <summary>The report and progress files of one command-line run. Both must be new files.</summary>
internal sealed class CliArtifactSession : IDisposable
{
    /// <summary>
    /// Already a full path. The report is not created until PublishReport, and only the progress
    /// file exists during the run.
    /// </summary>
    private readonly string _reportPath;

    private CliArtifactSession(string reportPath, CliProgressWriter progress)
    {
        _reportPath = reportPath;
        Progress = progress;
    }

    public CliProgressWriter Progress { get; }

    public static CliArtifactSession Create(string reportPath, string progressPath, string outputDirectory)
    {
        reportPath = Path.GetFullPath(reportPath);
        progressPath = Path.GetFullPath(progressPath);
        // Both paths are full paths at this point, so relative and absolute spellings of one file
        // compare equal. Case is ignored as well.
        if (string.Equals(reportPath, progressPath, StringComparison.OrdinalIgnoreCase))
            throw new CliArtifactException("The report and progress paths must be different files.", true);
        // Both checks run before any directory is created, so a rejected run leaves nothing
        // behind.
        EnsureNewFile(reportPath, "report");
        EnsureNewFile(progressPath, "progress");
        try
        {
            Directory.CreateDirectory(outputDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
            Directory.CreateDirectory(Path.GetDirectoryName(progressPath)!);
            // CreateNew fails if the file appeared after the check. FileShare.Read lets other
            // processes read progress lines while the run writes them.
            var stream = new FileStream(progressPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            return new CliArtifactSession(reportPath, new CliProgressWriter(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CliArtifactException($"The progress file could not be created: {exception.Message}", true, exception);
        }
    }

    /// <summary>Writes the report to a temporary file and then moves it to its final name without overwriting.</summary>
    public void PublishReport(CliConversionReport report, JsonSerializerOptions options) =>
        CliReportFile.Publish(_reportPath, report, options);

    /// <summary>
    /// Lets a failure to write the completed line propagate. TryCompleteProgress is the variant
    /// that swallows it.
    /// </summary>
    public void CompleteProgress(string status, int exitCode, string? message) =>
        Progress.Complete(status, exitCode, message);

    public void TryCompleteProgress(string status, int exitCode, string? message)
    {
        try
        {
            Progress.Complete(status, exitCode, message);
        }
        catch
        {
            // The exit code already tells the caller that the run failed.
        }
    }

    /// <summary>
    /// Disposing the writer also closes the progress stream.
    /// </summary>
    public void Dispose() => Progress.Dispose();

    internal static void EnsureNewFile(string path, string kind)
    {
        // An existing directory at the path is rejected too, not only a file.
        if (File.Exists(path) || Directory.Exists(path))
            throw new CliArtifactException($"The {kind} path already exists: {path}. Choose a new file.", true);
    }
}

/// <summary>Writes one JSON object per line to the progress file; safe to call from ffmpeg's reader threads.</summary>
internal sealed class CliProgressWriter : IDisposable
{
    /// <summary>
    /// Serializes writes from several threads, so lines never interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly StreamWriter _writer;
    /// <summary>
    /// Once set, Write and Complete do nothing, so the completed line is always the last line.
    /// </summary>
    private bool _completed;

    /// <summary>
    /// Encoding without a byte order mark, so the first line starts directly with JSON.
    /// </summary>
    public CliProgressWriter(Stream stream) => _writer = new StreamWriter(stream, new UTF8Encoding(false));

    public void Write(object value)
    {
        lock (_gate)
        {
            if (_completed) return;
            _writer.WriteLine(JsonSerializer.Serialize(value));
            // Flushing after every line lets a reader following the file see each complete line at
            // once.
            _writer.Flush();
        }
    }

    public void Complete(string status, int exitCode, string? message)
    {
        lock (_gate)
        {
            if (_completed) return;
            // The completed record carries its own UTC timestamp, the status, the exit code and an
            // optional message.
            _writer.WriteLine(JsonSerializer.Serialize(new
            {
                kind = "completed",
                at = DateTimeOffset.UtcNow,
                status,
                exitCode,
                message
            }));
            _writer.Flush();
            // Set only after a successful flush. If writing throws, a later Complete can still try
            // again.
            _completed = true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Runs under the lock so it cannot close the writer in the middle of a line. Errors
            // while flushing on close are ignored.
            try { _writer.Dispose(); } catch { }
        }
    }
}

/// <summary>The report of a run that failed before its artifact session existed, at the path the arguments name.</summary>
internal sealed class CliFailureReportSession : IDisposable
{
    private readonly string _reportPath;
    /// <summary>
    /// Null when the arguments name no progress path, or when something already exists there.
    /// </summary>
    private readonly string? _progressPath;

    private CliFailureReportSession(string reportPath, string? progressPath)
    {
        _reportPath = reportPath;
        _progressPath = progressPath;
    }

    public static CliFailureReportSession Create(IReadOnlyList<string> arguments, string? reportPath)
    {
        // An explicit report path wins over one found in the arguments. EnsureNewFile then throws
        // if that path is taken.
        string path = Path.GetFullPath(string.IsNullOrWhiteSpace(reportPath) ? CliConversionRunner.FindReportPath(arguments) : reportPath);
        CliArtifactSession.EnsureNewFile(path, "report");
        string? progressPath = CliConversionRunner.FindProgressPath(arguments);
        // An existing file or directory at the progress path is left untouched, and only the
        // report is written.
        return new CliFailureReportSession(path,
            progressPath is null || File.Exists(progressPath) || Directory.Exists(progressPath) ? null : progressPath);
    }

    public void PublishReport(CliConversionReport report, JsonSerializerOptions options)
    {
        // The report comes first. A failure to publish it throws before any progress file is
        // created.
        CliReportFile.Publish(_reportPath, report, options);
        if (_progressPath is null) return;
        try
        {
            using var stream = new FileStream(_progressPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            using var progress = new CliProgressWriter(stream);
            // Exit code 1 marks a usage error and 2 any other failure.
            progress.Complete("failed", report.IsUsageError ? 1 : 2, report.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The report is the record of this failure; the progress file is optional.
        }
    }

    /// <summary>
    /// Nothing is held open between Create and PublishReport.
    /// </summary>
    public void Dispose()
    {
    }
}

internal static class CliReportFile
{
    public static void Publish(string reportPath, CliConversionReport report, JsonSerializerOptions options)
    {
        // A unique temporary name beside the report, for example "run.json.<32 hex digits>.tmp",
        // so the move is a rename in the same folder and readers never see a partly written
        // report.
        string temporaryPath = reportPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(report, options), new UTF8Encoding(false));
            // With overwrite off, a report that appeared at this path in the meantime makes the
            // move fail. The temporary file is then removed.
            File.Move(temporaryPath, reportPath, overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup. Its own failure must not hide the original error.
            try { File.Delete(temporaryPath); } catch { }
            throw new CliArtifactException($"The report could not be committed: {exception.Message}", false, exception);
        }
    }
}
