/*
 * Runs one command-line conversion from start to finish and turns its outcome into an exit code.
 * RunAsync attaches the console, parses arguments into CliConversionOptions, and opens an artifact
 * session for a progress log and a JSON report. It then probes the inputs, builds
 * ConversionSettings, and runs either a batch or a joined conversion. Each failure kind has its
 * own handler that writes to standard error, tries to record the failure, and returns 1 for
 * invalid commands or 2 for everything else. The remaining helpers supply the preset catalog, help
 * text, failure summaries, and report or progress paths read from raw arguments.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Diagnostics;

public static class CliConversionRunner
{
    /// <summary>
    /// Shared indented JSON settings, used for the preset catalog and for every report this class
    /// publishes.
    /// </summary>
    private static readonly JsonSerializerOptions ReportJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Builds one anonymous object per preset. supportsAudio is true when the preset has an audio
    /// encoder. With no naming policy set, the other keys keep their member names, so the output
    /// mixes keys such as "Id" with "supportsAudio".
    /// </summary>
    public static string GetPresetCatalogJson() => JsonSerializer.Serialize(
        PresetCatalog.All.Select(preset => new
        {
            preset.Id,
            preset.Name,
            preset.Extension,
            preset.SupportsVideo,
            supportsAudio = preset.AudioEncoder is not null,
            preset.DefaultResolution,
            preset.DefaultFrameRate
        }),
        ReportJsonOptions);

    /// <summary>
    /// Declared outside the try so the catch blocks can see how far setup got: a null options means
    /// parsing failed, and a null artifacts means no session exists yet.
    /// </summary>
    public static async Task<int> RunAsync(string[] arguments)
    {
        CliConversionOptions? options = null;
        CliArtifactSession? artifacts = null;
        using var cancellationSource = new CancellationTokenSource();
        ConsoleCancelEventHandler? cancelHandler = null;
        var cancelHandlerRegistered = false;
        try
        {
            // Attach comes first so that even argument errors reach the parent's console.
            CliConsole.Attach();
            // Setting Cancel stops Ctrl+C from killing the process. The token is cancelled
            // instead, probing and conversion stop, and control reaches the
            // OperationCanceledException branch, which records the run as cancelled.
            cancelHandler = (_, eventArgs) =>
            {
                eventArgs.Cancel = true;
                cancellationSource.Cancel();
            };
            try
            {
                Console.CancelKeyPress += cancelHandler;
                // Recorded so the finally block unsubscribes only a handler that was actually
                // added.
                cancelHandlerRegistered = true;
            }
            catch
            {
                // A headless parent may not expose a controlling console.
            }
            // Parse throws CliUsageException for bad input. Because artifacts is still null at
            // that point, the usage handler falls back to a standalone failure report.
            options = CliConversionOptions.Parse(arguments);
            // From here on, failures are recorded through this session instead of a standalone
            // report.
            artifacts = CliArtifactSession.Create(
                options.ReportPath,
                options.ProgressPath,
                options.OutputDirectory);
            artifacts.Progress.Write(new
            {
                kind = "started",
                at = DateTimeOffset.UtcNow
            });
            // Checked before the output folder is created, so a Ctrl+C during setup leaves no
            // folder behind.
            cancellationSource.Token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(options.OutputDirectory);

            var locator = new FfmpegLocator();
            // Called once, before the locator is shared by probing, hardware detection and
            // conversion.
            locator.EnsureAvailable();
            var probe = new MediaProbeService(locator);
            var items = new List<MediaItem>();
            // Inputs are probed one at a time, so items keeps the command-line order of the
            // --input values.
            foreach (var input in options.Inputs)
                items.Add(await probe.ProbeMetadataOnlyAsync(input, cancellationSource.Token));

            // The match ignores case, so "MP4-H264" selects "mp4-h264". An unknown id is a usage
            // error with exit code 1, even though the artifact session already exists at this
            // point.
            var preset = PresetCatalog.All.FirstOrDefault(value =>
                value.Id.Equals(options.PresetId, StringComparison.OrdinalIgnoreCase))
                ?? throw new CliUsageException($"Unknown preset '{options.PresetId}'.");
            var settings = new ConversionSettings
            {
                Preset = preset,
                OutputDirectory = options.OutputDirectory,
                Resolution = options.Resolution,
                FrameRate = options.FrameRate,
                Quality = options.Quality,
                AudioBitrate = options.AudioBitrate,
                UseHardwareAcceleration = options.UseHardware,
                PreserveMetadata = options.PreserveMetadata,
                PreserveAllTracks = options.PreserveAllTracks,
                JoinFiles = options.Join,
                JoinStrategy = options.JoinStrategy,
                HdrHandling = options.HdrHandling,
                RateMode = options.RateMode,
                VideoBitrateKbps = options.VideoBitrateKbps,
                TargetSizeMb = options.TargetSizeMb,
                TwoPass = options.TwoPass
            };
            // Hardware detection runs only when --no-hardware is absent; otherwise no hardware
            // encoders are offered.
            HardwareCapabilities hardware = options.UseHardware
                ? await new HardwareEncoderService(locator).DetectAsync(cancellationSource.Token)
                : HardwareCapabilities.None;
            var service = new ConversionService(locator);
            // Appends one progress record per event. Percent is rounded to two decimals, so
            // 37.4567 becomes 37.46. etaSeconds is null when no Eta is known.
            service.ProgressChanged += (_, value) => artifacts.Progress.Write(new
            {
                kind = "progress",
                at = DateTimeOffset.UtcNow,
                file = value.Item.FileName,
                percent = Math.Round(value.Percent, 2),
                speed = value.Speed,
                etaSeconds = value.Eta?.TotalSeconds,
                message = value.Message
            });
            IReadOnlyList<ConversionResult> results;
            if (options.Join)
            {
                // Checked after probing, so with a single input the probe still runs before the
                // usage error is raised.
                if (items.Count < 2)
                    throw new CliUsageException("--join requires at least two --input values.");
                results = new[] { await service.ConvertJoinedAsync(items, settings, hardware, cancellationSource.Token) };
            }
            else
            {
                results = await service.ConvertBatchAsync(items, settings, hardware, cancellationSource.Token);
            }

            // A cancellation that arrives after conversion returns still goes to the cancelled
            // handler, so no success report is written.
            cancellationSource.Token.ThrowIfCancellationRequested();
            // Success is true only when every result succeeded. Each result is mapped to a
            // CliResult that carries its input path, output, error and diagnostic log.
            var report = new CliConversionReport
            {
                Success = results.All(result => result.Success),
                StartedUtc = options.StartedUtc,
                FinishedUtc = DateTimeOffset.UtcNow,
                Preset = preset.Id,
                Joined = options.Join,
                Inputs = options.Inputs,
                Results = results.Select(result => new CliResult
                {
                    Input = result.Item.FilePath,
                    Success = result.Success,
                    Output = result.OutputPath,
                    Error = result.Error,
                    DiagnosticLog = result.DiagnosticLog
                }).ToArray()
            };
            // Exit code 2 when any result failed. The same summary goes to standard error and into
            // the progress completion record.
            int exitCode = report.Success ? 0 : 2;
            string? failureDetails = report.Success ? null : DescribeFailedResults(report.Results);
            if (failureDetails is not null) CliConsole.WriteError(failureDetails);
            // The report is published before progress is completed, so a completion record only
            // follows a committed report.
            artifacts.PublishReport(report, ReportJsonOptions);
            artifacts.CompleteProgress(report.Success ? "succeeded" : "failed", exitCode, failureDetails);
            return exitCode;
        }
        catch (CliUsageException exception)
        {
            // StartedUtc comes from the options when parsing finished; otherwise the current time
            // stands in.
            CliConsole.WriteError($"Invalid command: {exception.Message}");
            var report = CliConversionReport.Failure(
                options?.StartedUtc ?? DateTimeOffset.UtcNow,
                exception.Message,
                isUsageError: true);
            // When a session exists, the report and the progress completion are committed and the
            // exit code stays 1. If committing fails, the exit code becomes 2, because the run's
            // own records are incomplete.
            if (artifacts is not null)
            {
                try
                {
                    artifacts.PublishReport(report, ReportJsonOptions);
                    artifacts.CompleteProgress("failed", 1, exception.Message);
                    return 1;
                }
                catch (Exception persistenceException)
                {
                    CliConsole.WriteError($"Failure report could not be committed: {persistenceException.Message}");
                    artifacts.TryCompleteProgress("failed", 2, persistenceException.Message);
                    return 2;
                }
            }
            // Reached only when no session exists. A standalone report is attempted from the raw
            // arguments, and the exit code stays 1 whether or not that write succeeds.
            TryPublishFailureReport(arguments, options, artifacts: null, report);
            return 1;
        }
        catch (CliArtifactException exception)
        {
            // An artifact failure is treated as an invalid command (exit 1) only if it is flagged
            // as a preflight failure and no session was created. Any other artifact failure gives
            // exit 2. This branch publishes no report and only tries to mark progress as failed.
            int exitCode = exception.IsPreflightFailure && artifacts is null ? 1 : 2;
            CliConsole.WriteError(exception.Message);
            artifacts?.TryCompleteProgress("failed", exitCode, exception.Message);
            return exitCode;
        }
        catch (OperationCanceledException exception)
        {
            const string message = "Conversion cancelled. No unfinished media output was finalized.";
            CliConsole.WriteError(message);
            var report = CliConversionReport.Failure(
                options?.StartedUtc ?? DateTimeOffset.UtcNow,
                message,
                isUsageError: false,
                details: exception.ToString());
            // A failed report write is only printed. Progress is still marked cancelled and the
            // exit code stays 2.
            if (artifacts is not null)
            {
                try
                {
                    artifacts.PublishReport(report, ReportJsonOptions);
                }
                catch (Exception persistenceException)
                {
                    CliConsole.WriteError($"Failure report could not be committed: {persistenceException.Message}");
                }
                artifacts.TryCompleteProgress("cancelled", 2, message);
            }
            else
            {
                TryPublishFailureReport(arguments, options, artifacts: null, report);
            }
            return 2;
        }
        catch (Exception exception)
        {
            // A blank exception message is replaced with generic text, so standard error and the
            // report always carry a readable reason.
            string message = string.IsNullOrWhiteSpace(exception.Message)
                ? "The conversion could not be completed."
                : exception.Message;
            CliConsole.WriteError($"Conversion failed: {message}");
            var report = CliConversionReport.Failure(
                options?.StartedUtc ?? DateTimeOffset.UtcNow,
                message,
                isUsageError: false,
                details: exception.ToString());
            // Same recording pattern as cancellation: a failed report write is printed, then
            // progress is marked failed, and the exit code is 2.
            if (artifacts is not null)
            {
                try
                {
                    artifacts.PublishReport(report, ReportJsonOptions);
                }
                catch (Exception persistenceException)
                {
                    CliConsole.WriteError($"Failure report could not be committed: {persistenceException.Message}");
                }
                artifacts.TryCompleteProgress("failed", 2, message);
            }
            else
            {
                TryPublishFailureReport(arguments, options, artifacts: null, report);
            }
            return 2;
        }
        finally
        {
            // The handler captures cancellationSource, which the using declaration disposes when
            // the method ends. Unsubscribing stops a later Ctrl+C from reaching the disposed
            // source.
            if (cancelHandlerRegistered && cancelHandler is not null)
            {
                try { Console.CancelKeyPress -= cancelHandler; } catch { }
            }
            // Disposed last, after every branch has finished writing to it.
            artifacts?.Dispose();
        }
    }

    /// <summary>
    /// The listed options, value ranges and exit codes match what CliConversionOptions.Parse
    /// accepts and what RunAsync returns. The title comes from the current branding.
    /// </summary>
    public static string HelpText =>
    $"""
    {BrandingService.Current.DisplayTitle} command line

      FreeVideoCutterJoiner.exe --convert --input <file> [--input <file> ...]
          --output-dir <folder> [--preset <id>] [--join]
          [--join-strategy auto|encode|lossless] [--resolution <value>]
          [--frame-rate <value>] [--quality 14..36] [--audio-bitrate <kbps>]
          [--rate-mode quality|bitrate|target-size] [--video-bitrate <kbps>]
          [--target-size <MB>] [--two-pass] [--no-hardware]
          [--no-metadata] [--single-track] [--hdr auto|preserve|sdr]
          [--report <json>] [--progress <jsonl>]

    Preset IDs are shown in Output settings. Exit codes: 0 success, 1 invalid command,
    2 conversion or media failure. Existing files are never silently overwritten.
    Report and progress paths must be new files; choose another path for every run.
    """;

    /// <summary>
    /// Lists only the file name of each failed input, with "conversion failed" when the result has
    /// no error text. Example: "Conversion failed: a.mp4: codec error; b.mkv: conversion failed".
    /// </summary>
    private static string DescribeFailedResults(IReadOnlyList<CliResult> results)
    {
        var failures = results
            .Where(result => !result.Success)
            .Select(result => $"{Path.GetFileName(result.Input)}: {result.Error ?? "conversion failed"}")
            .ToArray();
        return failures.Length == 0
            ? "Conversion failed."
            : $"Conversion failed: {string.Join("; ", failures)}";
    }

    /// <summary>
    /// Every exception is caught and printed, so a failed report write never changes the exit code
    /// the caller already chose. When no session is passed, a standalone failure session is built
    /// from the raw arguments and the parsed report path, if there is one.
    /// </summary>
    private static void TryPublishFailureReport(
        IReadOnlyList<string> arguments,
        CliConversionOptions? options,
        CliArtifactSession? artifacts,
        CliConversionReport report)
    {
        try
        {
            if (artifacts is not null)
            {
                artifacts.PublishReport(report, ReportJsonOptions);
                return;
            }
            using var failureArtifacts = CliFailureReportSession.Create(arguments, options?.ReportPath);
            failureArtifacts.PublishReport(report, ReportJsonOptions);
        }
        catch (CliArtifactException exception)
        {
            CliConsole.WriteError($"Failure report was not written: {exception.Message}");
        }
        catch (Exception exception)
        {
            CliConsole.WriteError($"Failure report was not written: {exception.Message}");
        }
    }

    /// <summary>
    /// Without --report, falls back to a fixed file name in the current directory instead of the
    /// output folder that Parse uses by default.
    /// </summary>
    internal static string FindReportPath(IReadOnlyList<string> arguments)
    {
        return FindOptionPath(arguments, "--report") ??
            Path.Combine(Environment.CurrentDirectory, "free-video-converter-cli-report.json");
    }

    internal static string? FindProgressPath(IReadOnlyList<string> arguments)
    {
        return FindOptionPath(arguments, "--progress");
    }

    /// <summary>
    /// Returns the first match; Parse, by contrast, lets a later --report override an earlier one.
    /// The loop stops one short of the end, so an option in the last position counts as having no
    /// value, as does one followed by a token starting with "--". For example, in "--report
    /// --progress p.jsonl" the --report is skipped.
    /// </summary>
    private static string? FindOptionPath(IReadOnlyList<string> arguments, string option)
    {
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (arguments[index].Equals(option, StringComparison.OrdinalIgnoreCase) &&
                !arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                try
                {
                    return Path.GetFullPath(arguments[index + 1]);
                }
                catch (Exception exception) when (
                    exception is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    throw new CliUsageException($"{option} is not a valid file path.");
                }
            }
        }
        return null;
    }
}

/// <summary>
/// Holds the parsed command. Each property's initializer is the value used when its option is
/// absent.
/// </summary>
internal sealed class CliConversionOptions
{
    public List<string> Inputs { get; } = new();
    public string OutputDirectory { get; private set; } = "";
    public string PresetId { get; private set; } = "mp4-h264";
    public string Resolution { get; private set; } = "Same as source";
    public string FrameRate { get; private set; } = "Same as source";
    public int Quality { get; private set; } = 22;
    public int AudioBitrate { get; private set; } = 192;
    public bool UseHardware { get; private set; } = true;
    public bool PreserveMetadata { get; private set; } = true;
    public bool PreserveAllTracks { get; private set; } = true;
    public bool Join { get; private set; }
    public JoinStrategy JoinStrategy { get; private set; } = JoinStrategy.Auto;
    public HdrHandling HdrHandling { get; private set; } = HdrHandling.Auto;
    public EncodingRateMode RateMode { get; private set; } = EncodingRateMode.Quality;
    public int VideoBitrateKbps { get; private set; } = 4000;
    public int TargetSizeMb { get; private set; } = 700;
    public bool TwoPass { get; private set; }
    public string ReportPath { get; private set; } = "";
    public string ProgressPath { get; private set; } = "";
    /// <summary>
    /// Captured when the options object is constructed at the start of Parse, and used as the run's
    /// start time in every report.
    /// </summary>
    public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;

    public static CliConversionOptions Parse(IReadOnlyList<string> args)
    {
        var options = new CliConversionOptions();
        try
        {
            // Starts at index 1, so args[0] is skipped and never validated.
            for (var index = 1; index < args.Count; index++)
            {
                // Lowercasing makes option names case-insensitive, while the unknown-option
                // message still shows the original spelling.
                string name = args[index].ToLowerInvariant();
                // Advances the shared loop index to consume the next argument. A missing value, or
                // one that begins with "--", is a usage error, so "--quality --join" fails with
                // "--quality requires a value."
                string Value()
                {
                    if (++index >= args.Count || args[index].StartsWith("--", StringComparison.Ordinal))
                        throw new CliUsageException($"{name} requires a value.");
                    return args[index];
                }
                switch (name)
                {
                    // Paths are made absolute against the current directory at parse time. Any
                    // path exception is turned into a usage error below.
                    case "--input": options.Inputs.Add(Path.GetFullPath(Value())); break;
                    case "--output-dir": options.OutputDirectory = Path.GetFullPath(Value()); break;
                    case "--preset": options.PresetId = Value(); break;
                    case "--resolution": options.Resolution = Value(); break;
                    case "--frame-rate": options.FrameRate = Value(); break;
                    // Ranges are inclusive: --quality accepts 14 through 36.
                    case "--quality": options.Quality = ParseInt(Value(), 14, 36, name); break;
                    case "--audio-bitrate": options.AudioBitrate = ParseInt(Value(), 8, 10000, name); break;
                    case "--video-bitrate": options.VideoBitrateKbps = ParseInt(Value(), 100, 200000, name); break;
                    case "--target-size": options.TargetSizeMb = ParseInt(Value(), 1, 1000000, name); break;
                    // Flags take no value, and repeating them does no harm. Options that take a
                    // value overwrite any earlier occurrence.
                    case "--join": options.Join = true; break;
                    case "--join-strategy":
                        options.JoinStrategy = Value().ToLowerInvariant() switch
                        {
                            "auto" => JoinStrategy.Auto,
                            "encode" => JoinStrategy.Encode,
                            "lossless" => JoinStrategy.LosslessOnly,
                            _ => throw new CliUsageException("Invalid --join-strategy value.")
                        };
                        break;
                    case "--rate-mode":
                        options.RateMode = Value().ToLowerInvariant() switch
                        {
                            "quality" => EncodingRateMode.Quality,
                            "bitrate" => EncodingRateMode.AverageBitrate,
                            "target-size" => EncodingRateMode.TargetSize,
                            _ => throw new CliUsageException("Invalid --rate-mode value.")
                        };
                        break;
                    case "--hdr":
                        options.HdrHandling = Value().ToLowerInvariant() switch
                        {
                            "auto" => HdrHandling.Auto,
                            "preserve" => HdrHandling.Preserve,
                            "sdr" => HdrHandling.ToneMapToSdr,
                            _ => throw new CliUsageException("Invalid --hdr value.")
                        };
                        break;
                    case "--two-pass": options.TwoPass = true; break;
                    case "--no-hardware": options.UseHardware = false; break;
                    case "--no-metadata": options.PreserveMetadata = false; break;
                    case "--single-track": options.PreserveAllTracks = false; break;
                    case "--report": options.ReportPath = Path.GetFullPath(Value()); break;
                    case "--progress": options.ProgressPath = Path.GetFullPath(Value()); break;
                    default: throw new CliUsageException($"Unknown option '{args[index]}'.");
                }
            }
            // The checks run after the loop, so the order of options on the command line does not
            // matter.
            if (options.Inputs.Count == 0) throw new CliUsageException("Add at least one --input value.");
            if (options.Inputs.Count > 1000)
                throw new CliUsageException("At most 1000 inputs are supported.");
            // File.Exists returns false instead of throwing, so a malformed or missing path gets
            // this message.
            if (options.Inputs.Any(path => !File.Exists(path)))
                throw new CliUsageException("One or more input files do not exist.");
            if (string.IsNullOrWhiteSpace(options.OutputDirectory))
                throw new CliUsageException("--output-dir is required.");
            // The default paths depend on OutputDirectory, so they must come after its check.
            if (string.IsNullOrWhiteSpace(options.ReportPath))
                options.ReportPath = Path.Combine(options.OutputDirectory, "free-video-converter-report.json");
            if (string.IsNullOrWhiteSpace(options.ProgressPath))
                options.ProgressPath = Path.Combine(
                    options.OutputDirectory,
                    "free-video-converter-progress.jsonl");
            // Because the default rate mode is Quality, --two-pass alone fails unless a bitrate or
            // target-size rate mode is also given.
            if (options.TwoPass && options.RateMode == EncodingRateMode.Quality)
                throw new CliUsageException("--two-pass requires bitrate or target-size rate mode.");
            return options;
        }
        catch (CliUsageException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new CliUsageException("One or more command-line paths are invalid.");
        }
    }

    /// <summary>
    /// A non-numeric or out-of-range value gives the same message, for example "--quality 40"
    /// produces "--quality must be between 14 and 36."
    /// </summary>
    private static int ParseInt(string value, int minimum, int maximum, string name)
    {
        if (!int.TryParse(value, out int parsed) || parsed < minimum || parsed > maximum)
            throw new CliUsageException($"{name} must be between {minimum} and {maximum}.");
        return parsed;
    }
}
