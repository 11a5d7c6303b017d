/*
 * Immutable value record pairing a disc source item with its prepared path and consumed segment
 * and extent counts.
 */
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed record DiscTitlePreparationInfo(
    DiscSourceQueueItem Source,
    string PreparedPath,
    int ConsumedSegmentCount,
    int ConsumedExtentCount);
