/*
 * Holds the inputs for building a disc and the progress reports it emits. The options are
 * init-only, with OutputDirectory required and Widescreen, CreateFolder and CreateIso defaulting
 * to true.
 */
namespace FreeVideoConverter.Models;

public sealed class DiscAuthoringOptions
{
    public required string OutputDirectory { get; init; }
    public DiscStandard Standard { get; init; }
    public string DiscTitle { get; init; } = "My Video DVD";
    public DiscCapacity Capacity { get; init; }
    public DiscQuality Quality { get; init; }
    public DiscMenuTheme MenuTheme { get; init; }
    public bool Widescreen { get; init; } = true;
    public bool CreateFolder { get; init; } = true;
    public bool CreateIso { get; init; } = true;
}

/// <summary>
/// An immutable value record, so two reports with equal Percent, Phase and Detail compare equal.
/// </summary>
public sealed record DiscAuthoringProgress(double Percent, string Phase, string Detail);

public enum DiscStandard { Ntsc, Pal }

public enum DiscCapacity { Dvd5, Dvd9 }

public enum DiscQuality { Standard, High, LongPlay }

public enum DiscMenuTheme { Simple, Dark, None }
