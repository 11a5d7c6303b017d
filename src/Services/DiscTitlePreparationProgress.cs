/*
 * Immutable progress snapshot: percent, which title of how many, stage and current file.
 */
namespace FreeVideoConverter.Services;

public sealed record DiscTitlePreparationProgress(
    double Percent,
    int TitleNumber,
    int TitleCount,
    string Stage,
    string CurrentFile);
