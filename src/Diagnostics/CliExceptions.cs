namespace FreeVideoConverter.Diagnostics;

/// <summary>An invalid command line; the run ends with exit code 1.</summary>
internal sealed class CliUsageException(string message) : Exception(message);

/// <summary>The report or progress file could not be created or committed.</summary>
internal sealed class CliArtifactException(string message, bool isPreflightFailure, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>True when the failure happened before any work started.</summary>
    public bool IsPreflightFailure { get; } = isPreflightFailure;
}
