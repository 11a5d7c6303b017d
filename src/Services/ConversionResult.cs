/*
 * Immutable record of one media item's conversion outcome, with a success flag and nullable output
 * path, error and diagnostic log.
 */
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed record ConversionResult(
    MediaItem Item,
    bool Success,
    string? OutputPath,
    string? Error,
    string? DiagnosticLog);
