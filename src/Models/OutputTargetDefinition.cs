namespace FreeVideoConverter.Models;

/// <summary>
/// Describes one selectable output format for the Output Target combobox.
/// PresetId must point to a registered conversion preset.  Requirement is
/// checked against loaded media; UnavailableReason disables the item without
/// hiding it from the user.
/// </summary>
public record OutputTargetDefinition(
    string    Badge,
    string    Label,
    string    PresetId,
    string    Color,
    string    Description,
    OutputMediaRequirement Requirement = OutputMediaRequirement.Video,
    string?   UnavailableReason = null,
    string?   IconName = null,
    string?   IconBackgroundColor = null  // null = uses Color as background
);

/// <summary>
/// Requirement values are checked against loaded media. Video is the default, so a definition that
/// omits Requirement is judged as needing video.
/// </summary>
public enum OutputMediaRequirement { Video, Audio, Unavailable }
