/*
 * Groups one ffmpeg run's input, final and temporary paths, argument list, expected duration and
 * encoder name, plus optional first-pass, manifest and size-plan data.
 */
using System.Runtime.CompilerServices;

namespace FreeVideoConverter.Services;

/// <summary>
/// The last six parameters default to null, so callers may leave out any of them, and two jobs with
/// equal member values compare equal.
/// </summary>
public sealed record FfmpegJob(
    string InputPath,
    string FinalPath,
    string TemporaryPath,
    IReadOnlyList<string> Arguments,
    TimeSpan ExpectedDuration,
    string EffectiveVideoEncoder,
    IReadOnlyList<string>? FirstPassArguments = null,
    string? PassLogPrefix = null,
    IReadOnlyList<string>? AuxiliaryPaths = null,
    StreamManifest? ExpectedManifest = null,
    string? DecisionNote = null,
    TargetSizePlan? SizePlan = null);
