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
        CompletedOutputPaths = completedOutputPaths.ToArray();
    }

    public IReadOnlyList<string> CompletedOutputPaths { get; }
}

public sealed class MediaExtractionBatchFailedException : Exception
{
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
