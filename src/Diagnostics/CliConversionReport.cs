/*
 * Holds the serialized outcome of a command-line run: timing, preset, inputs and one result per
 * output. Failure builds the short form used when a run stops early.
 */
namespace FreeVideoConverter.Diagnostics;

/// <summary>The JSON report that a command-line run commits when it ends.</summary>
internal sealed class CliConversionReport
{
    public bool Success { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset FinishedUtc { get; init; }
    public string Preset { get; init; } = "";
    public bool Joined { get; init; }
    public IReadOnlyList<string> Inputs { get; init; } = [];
    /// <summary>
    /// One entry per output.
    /// </summary>
    public IReadOnlyList<CliResult> Results { get; init; } = [];
    public string? Message { get; init; }
    public bool IsUsageError { get; init; }
    public string? Details { get; init; }

    /// <summary>
    /// FinishedUtc is stamped when this is called. Preset stays empty and Inputs and Results stay
    /// empty lists.
    /// </summary>
    public static CliConversionReport Failure(DateTimeOffset startedUtc, string message, bool isUsageError, string? details = null) => new()
    {
        Success = false,
        StartedUtc = startedUtc,
        FinishedUtc = DateTimeOffset.UtcNow,
        Message = message,
        IsUsageError = isUsageError,
        Details = details
    };
}

/// <summary>The outcome of one output in a command-line report.</summary>
internal sealed class CliResult
{
    public string Input { get; init; } = "";
    public bool Success { get; init; }
    public string? Output { get; init; }
    public string? Error { get; init; }
    public string? DiagnosticLog { get; init; }
}
