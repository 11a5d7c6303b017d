using System;
using System.IO;

namespace FreeVideoConverter.Models
{
    /// <summary>User's authoring options for the Blu-ray export.</summary>
    public sealed class BluRayAuthoringOptions
    {
        /// <summary>Where the BDMV folder (and optional ISO) are written.</summary>
        public required string OutputDirectory { get; init; }
        public string DiscTitle { get; init; } = "My Video Blu-ray";
        /// <summary>
        /// Left unset, this is the enum's zero member, Bd25.
        /// </summary>
        public BluRayCapacity Capacity { get; init; }
        /// <summary>
        /// Left unset, this is the enum's zero member, Automatic.
        /// </summary>
        public BluRayQuality Quality { get; init; }
        /// <summary>1920x1080 output (default).</summary>
        public bool FullHd { get; init; } = true;
        /// <summary>Also write a single .iso image.</summary>
        public bool CreateIso { get; init; } = true;
        /// <summary>Keep the BDMV folder on disk.</summary>
        public bool CreateFolder { get; init; } = true;
    }

    /// <summary>Progress report from an in-flight job.</summary>
    public sealed record BluRayAuthoringProgress(double Percent, string Phase, string Detail);

    /// <summary>Describes a commit failure after at least one artifact has been committed.</summary>
    public sealed record BluRayPartialCommitInfo(
        string Stage,
        string? CommittedFolder,
        string? CommittedIso,
        bool FolderRollbackSucceeded,
        bool IsoRollbackSucceeded,
        bool SafeToRetry);

    /// <summary>Thrown when the staged artifacts cannot be committed to the requested outputs.</summary>
    public sealed class BluRayCommitException : IOException
    {
        /// <summary>
        /// Derives from IOException, so handlers catching IOException also receive commit failures
        /// with their CommitInfo.
        /// </summary>
        public BluRayCommitException(string message, BluRayPartialCommitInfo commitInfo, Exception innerException)
            : base(message, innerException)
        {
            CommitInfo = commitInfo;
        }

        public BluRayPartialCommitInfo CommitInfo { get; }
    }

    /// <summary>The artifacts written when a Blu-ray authoring job succeeds.</summary>
    public sealed record BluRayAuthoringResult(
        string? BluRayFolder,
        string? IsoPath,
        long AuthoredBytes,
        int ChapterCount,
        string DiagnosticLog,
        string? DiagnosticPath = null,
        BluRayCommitOutcome CommitOutcome = BluRayCommitOutcome.Complete,
        string? CleanupWarning = null,
        string? PendingCleanupPath = null);

    /// <summary>
    /// Member order sets the default: the first member is what unset properties hold.
    /// </summary>
    public enum BluRayCapacity { Bd25, Bd50 }

    public enum BluRayQuality { Automatic, Standard, High }

    /// <summary>
    /// Complete is the only member, so it is also the default CommitOutcome of
    /// BluRayAuthoringResult.
    /// </summary>
    public enum BluRayCommitOutcome { Complete }
}
