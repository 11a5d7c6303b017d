/*
 * Immutable record of whether a cleanup at a path was required and succeeded, with optional error
 * text.
 */
namespace FreeVideoConverter.Services;

public sealed record PartialCleanupResult(
    bool WasRequired,
    bool Succeeded,
    string Path,
    string? Error);
