/*
 * Holds the fixed display state of one output-format tile, built once and never changed. PresetId
 * reads through to the tile's definition, so it always matches that definition.
 */
namespace FreeVideoConverter.Models;

/// <summary>One output-format tile of the main window's current page.</summary>
public sealed class OutputTargetViewModel
{
    public required OutputTargetDefinition Definition { get; init; }
    public string Label { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    public bool IsSelected { get; init; }
    public string BadgeBrush { get; init; } = string.Empty;
    public string ToolTip { get; init; } = string.Empty;
    public string? PresetId => Definition.PresetId;
}
