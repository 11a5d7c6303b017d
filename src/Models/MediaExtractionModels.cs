/*
 * Carries data between callers and the extraction code: request records describe stream,
 * single-frame and image-sequence jobs, progress and item-starting records report during a run,
 * and result records or two exception types end it. Both batch exceptions copy the completed
 * output paths at construction, so a handler can still report or clean up finished files after
 * cancellation or a failed item. ExtractableStream is the only mutable type, since IsSelected can
 * change after creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FreeVideoConverter.Models;

public sealed record MediaExtractionResult(
    IReadOnlyList<string> OutputPaths,
    TimeSpan RequestedStart,
    TimeSpan RequestedEnd,
    TimeSpan Interval,
    string DiagnosticLog);

public sealed record MediaExtractionBatchItemStarting(
    int ItemNumber,
    int TotalItems,
    StreamExtractionRequest Request);

public sealed record MediaExtractionBatchResult(
    IReadOnlyList<string> CompletedOutputPaths);

/// <summary>
/// Deriving from OperationCanceledException lets handlers that catch ordinary cancellation still
/// catch this, while handlers that know this type can also read the finished paths.
/// </summary>
public sealed class MediaExtractionBatchCanceledException : OperationCanceledException
{
    public MediaExtractionBatchCanceledException(
        IReadOnlyList<string> completedOutputPaths,
        CancellationToken cancellationToken,
        OperationCanceledException innerException)
        : base(
            "Track extraction was cancelled after one or more items may have completed.",
            innerException,
            cancellationToken)
    {
        // ToArray takes a snapshot, so later changes to the caller's list do not alter what the
        // exception reports.
        CompletedOutputPaths = completedOutputPaths.ToArray();
    }

    public IReadOnlyList<string> CompletedOutputPaths { get; }
}

public sealed class MediaExtractionBatchFailedException : Exception
{
    /// <summary>
    /// With item 3 of 5 failing and two paths passed in, the message reads "Track extraction item 3
    /// of 5 failed after 2 item(s) completed."
    /// </summary>
    public MediaExtractionBatchFailedException(
        int failedItemNumber,
        int totalItems,
        IReadOnlyList<string> completedOutputPaths,
        Exception innerException)
        : base(
            $"Track extraction item {failedItemNumber} of {totalItems} failed after {completedOutputPaths.Count} item(s) completed.",
            innerException)
    {
        FailedItemNumber = failedItemNumber;
        TotalItems = totalItems;
        CompletedOutputPaths = completedOutputPaths.ToArray();
    }

    public int FailedItemNumber { get; }

    public int TotalItems { get; }

    public IReadOnlyList<string> CompletedOutputPaths { get; }
}

public enum ExtractableStreamKind
{
    Audio,
    Subtitle
}

/// <summary>
/// An audio or subtitle stream of a source that can be written to its own file.
/// </summary>
public sealed class ExtractableStream
{
    public ExtractableStreamKind Kind { get; init; }

    /// <summary>Zero-based position among the source's streams of the same kind.</summary>
    public int TypeIndex { get; init; }

    /// <summary>Absolute stream index in the source, as ffmpeg's <c>-map 0:N</c> takes it.</summary>
    public int StreamIndex { get; init; }

    public string Codec { get; init; } = string.Empty;

    /// <summary>
    /// "und" is the ISO 639 code for an undetermined language.
    /// </summary>
    public string Language { get; init; } = "und";

    public string Title { get; init; } = string.Empty;

    public bool IsDefault { get; init; }

    public bool IsForced { get; init; }

    /// <summary>
    /// Unlike the init-only members, this stays settable so the selection can change after the
    /// stream is built.
    /// </summary>
    public bool IsSelected { get; set; }
}

public sealed record StreamExtractionRequest(
    string InputPath,
    ExtractableStream Stream,
    string OutputPath,
    bool CopyStream);

public sealed record FrameExtractionRequest(
    string InputPath,
    TimeSpan Position,
    string OutputPath,
    int Quality,
    int? MaximumWidth);

public sealed record ImageSequenceExtractionRequest(
    string InputPath,
    TimeSpan Start,
    TimeSpan End,
    TimeSpan Interval,
    string OutputDirectory,
    string Extension,
    int Quality,
    int? MaximumWidth);

/// <summary>
/// Progress of an extraction. <see cref="Operation"/> and <see cref="Detail"/> are English texts the dialog translates.
/// </summary>
public sealed record MediaExtractionProgress(
    double Percent,
    string Operation,
    string Detail);
