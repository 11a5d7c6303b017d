/*
 * Persists the conversion queue as indented JSON project files and rebuilds queue rows from them.
 * Save runs Validate, serializes the VideoProject, writes the bytes to a uniquely named sibling
 * file and then replaces or moves it onto the target. Load checks the file size, parses a
 * JsonDocument and dispatches on the version marker: FormatVersion documents are bound directly,
 * and SchemaVersion 1 documents are converted through ImportLegacyCutterProject. Either way, Load
 * finishes with the same Validate. CaptureItem and CaptureDiscTitle snapshot live rows, while
 * ApplyItem, RestoreOnlineItem and RestoreDiscTitle write snapshots back. Rejected file content
 * surfaces as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Saves and restores every editable detail of the queued video jobs.
/// </summary>
public static class ProjectService
{
    /// <summary>
    /// Maximum media items accepted from one saved project.
    /// </summary>
    public const int MaximumItems = 1000;

    /// <summary>
    /// Maximum disc segments in one disc title.
    /// </summary>
    private const int MaximumDiscSegmentsPerItem = 10_000;

    /// <summary>
    /// Maximum file extents in one disc title.
    /// </summary>
    private const int MaximumDiscExtentsPerItem = 50_000;

    /// <summary>
    /// Maximum accepted project-file size.
    /// </summary>
    public const long MaximumProjectBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Maximum retained segments for a single media item.
    /// </summary>
    public const int MaximumSegmentsPerItem = 500;

    /// <summary>
    /// Maximum embedded chapters for a single media item.
    /// </summary>
    public const int MaximumChaptersPerItem = 1000;

    /// <summary>
    /// Maximum audio or subtitle tracks for a single media item.
    /// </summary>
    public const int MaximumTracksPerType = 256;

    /// <summary>
    /// Maximum combined segments across the whole project.
    /// </summary>
    public const int MaximumTotalSegments = 10000;

    /// <summary>
    /// Maximum path length accepted in the project file.
    /// </summary>
    public const int MaximumPathLength = 32000;

    /// <summary>
    /// Default maximum length for short text values.
    /// </summary>
    public const int MaximumTextLength = 512;
    /// <summary>
    /// Shared by Save, Load and the legacy importer. MaxDepth 64 caps nesting for the typed
    /// serializer, and Load hands the same value to JsonDocument.Parse so both parsing stages stop
    /// at the same depth. Deeper input raises JsonException, which Load rewraps as
    /// InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        MaxDepth = 64
    };

    /// <summary>
    /// Imports the only legacy project format accepted by the combined app:
    /// the cutter-joiner schema-version 1 document.
    /// </summary>
    private static VideoProject ImportLegacyCutterProject(JsonElement root)
    {
        // Reject unknown future document versions before binding properties.
        var version = root.GetProperty("SchemaVersion");
        // Load only routes here when SchemaVersion exists, so GetProperty finds it. The value must
        // be a JSON number that fits in an int and equals 1, so a string "1", the number 1.5 or
        // the number 2 all fail before any typed binding occurs.
        if (version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out int schemaVersion)
            || schemaVersion != 1)
            throw new InvalidDataException(
                "This legacy cutter/joiner project version is not supported. Open it in the version that created it.");

        // Never silently discard malformed mixed project structures.
        if (root.TryGetProperty(nameof(VideoProject.FormatVersion), out _)
            || root.TryGetProperty(nameof(VideoProject.Options), out _))
            throw new InvalidDataException(
                "The project mixes incompatible old and new formats. Open the original project file instead.");

        // Rebinds the whole element from raw text into the private legacy shape. Properties absent
        // from the JSON keep the initializers on LegacyCutterProject, so a missing Mode reads as
        // "cut" and a missing Items reads as an empty list. A JSON literal null yields null and is
        // turned into an error here, while type mismatches raise JsonException, which Load wraps.
        var legacy = JsonSerializer.Deserialize<LegacyCutterProject>(root.GetRawText(), JsonOptions)
            ?? throw new InvalidDataException("The legacy project file is empty.");
        // Only an explicit "Items": null reaches this check, since an absent property keeps the
        // empty default list.
        if (legacy.Items is null)
            throw new InvalidDataException("The legacy project item list is missing.");
        // Counting before conversion stops an oversized legacy file before any per-item work;
        // Validate repeats the same limit on the converted project.
        if (legacy.Items.Count > MaximumItems)
            throw new InvalidDataException($"A project can contain at most {MaximumItems} items.");

        // Preserve only workspace modes with a converter equivalent.
        string? mode = legacy.Mode?.ToLowerInvariant();
        // The comparison uses the lower-cased value, so "Join" and "JOIN" are kept as "join". An
        // explicit null Mode stays null and fails here, unlike the empty mode that ValidateOptions
        // accepts for the current schema.
        if (mode is not ("cut" or "join"))
            throw new InvalidDataException(
                "The legacy project contains an unsupported cut/join workspace mode.");

        // Preserve copy-only requests for stream-copy outputs.
        bool copyOutput = PresetCatalog.All.Any(preset =>
            preset.Id == legacy.PresetId && preset.IsRemux);
        // The converted project is stamped as format 2, so later saves write it in the current
        // schema. JoinStrategy is derived from the mode and the preset: join with a non-remux
        // preset becomes "Encode", while join with a remux preset, or any cut project, becomes
        // "Auto". ValidateOptions later parses either value into a JoinStrategy. A PresetId
        // matching no catalog entry leaves copyOutput false here and is refused later by
        // ValidateOptions.
        var project = new VideoProject
        {
            FormatVersion = 2,
            SavedUtc = legacy.SavedUtc,
            Options = new VideoProjectOptions
            {
                Mode = mode,
                PresetId = legacy.PresetId,
                OutputDirectory = legacy.OutputDirectory,
                Resolution = legacy.Resolution,
                FrameRate = legacy.FrameRate,
                AudioBitrate = legacy.AudioBitrate,
                Quality = legacy.Quality,
                UseHardware = legacy.UseHardwareAcceleration,
                PreserveMetadata = legacy.PreserveMetadata,
                PreserveAllTracks = legacy.PreserveAllTracks,
                HdrHandling = legacy.HdrHandling,
                JoinFiles = mode == "join",
                JoinStrategy = mode == "join" && !copyOutput ? "Encode" : "Auto"
            }
        };

        // Items were kept as raw JsonElement values so each one can be bound twice below. One bind
        // goes into LegacyCutterItem for the seconds-based and count-based fields, and the other
        // into VideoProjectItem for the fields both schemas name the same way.
        foreach (JsonElement itemElement in legacy.Items)
        {
            // A non-object entry such as a bare number or string is rejected explicitly rather
            // than left to the typed binder.
            if (itemElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(
                    "The legacy project contains an invalid media item.");
            // A missing PlaybackSpeed keeps its initializer of 1, so only items that stored a
            // different or non-finite speed are refused below.
            var offlineItem = JsonSerializer.Deserialize<LegacyCutterItem>(
                itemElement.GetRawText(), JsonOptions)
                ?? throw new InvalidDataException("The legacy project contains an empty media item.");

            // Version 8.1 has no speed control, so refuse 8.0 speed metadata instead of silently producing an incorrect duration.
            if (!double.IsFinite(offlineItem.PlaybackSpeed) || offlineItem.PlaybackSpeed != 1d)
                throw new InvalidDataException("This 8.0 project changes playback speed, which this version cannot import safely. Open it in Free Video Cutter Joiner 8.0, reset every clip to 1x speed and save a copy, or export the affected clips there first.");

            // Reject impossible offline timing values before appending any information to the imported job.
            if (!double.IsFinite(offlineItem.DurationSeconds) || offlineItem.DurationSeconds < 0)
                throw new InvalidDataException("The legacy project contains an invalid media duration.");
            // Only an explicit null reaches this check; an absent list stays empty and yields an
            // item with no segments.
            if (offlineItem.Segments is null)
                throw new InvalidDataException("A legacy project segment list is missing.");

            // The legacy catalog enforced this segment limit; keep that contract when it was saved.
            if (offlineItem.Segments.Count > MaximumSegmentsPerItem)
                throw new InvalidDataException($"A media item can contain at most {MaximumSegmentsPerItem} segments.");

            // Keep catalog fields that the offline schema also contains.
            var item = JsonSerializer.Deserialize<VideoProjectItem>(
                itemElement.GetRawText(), JsonOptions)
                ?? throw new InvalidDataException(
                    "The legacy project contains an empty media item.");

            // Convert seconds with range and overflow checks.
            item.TrimStart = LegacySeconds(
                offlineItem.TrimStartSeconds, "trim start");
            // For example, TrimStartSeconds 12.5 becomes 00:00:12.5, and a missing TrimEndSeconds
            // stays null. The ordering of the two bounds is not checked here but by Validate after
            // Load returns.
            item.TrimEnd = LegacySeconds(offlineItem.TrimEndSeconds, "trim end");

            // Preserve watermark placement fields shared by both schemas.
            item.WatermarkPlacement = offlineItem.WatermarkPlacement;
            // These assignments overwrite whatever the VideoProjectItem bind produced, so the
            // LegacyCutterItem initializers win when the legacy item omits them: bottom-right,
            // 0.98, 0.98, 20 and 85. Validate later requires X and Y in 0–1 and both percentages
            // in 0–100.
            item.WatermarkX = offlineItem.WatermarkX;
            item.WatermarkY = offlineItem.WatermarkY;
            item.WatermarkScalePercent = offlineItem.WatermarkScalePercent;
            item.WatermarkOpacityPercent = offlineItem.WatermarkOpacityPercent;

            // Convert the legacy scalar audio-track count into inspectable track entries.
            item.AudioTracks = ImportLegacyTracks(offlineItem.AudioTracks,
                offlineItem.AudioTrackCount, offlineItem.SelectedAudioTrackIndex);
            // Subtitles pass no selected index, so ImportLegacyTracks marks every subtitle entry
            // as selected.
            item.SubtitleTracks = ImportLegacyTracks(offlineItem.SubtitleTracks,
                offlineItem.SubtitleTrackCount, null);

            // Restore retained cuts using the same checked seconds conversion.
            item.Segments = offlineItem.Segments.Select(segment =>
            {
                // A JSON null inside the segment array binds to a null element and is rejected
                // before any conversion.
                if (segment is null)
                    throw new InvalidDataException(
                        "The legacy project contains a null cut segment.");
                // StartSeconds and EndSeconds are non-nullable doubles, so LegacySeconds always
                // receives a value and returns non-null here, which is what lets the Value access
                // hold. A start after its end is not rejected here; Validate catches it after
                // Load.
                return new VideoProjectSegment
                {
                    Name = segment.Name,
                    Start = LegacySeconds(segment.StartSeconds, "segment start")!.Value,
                    End = LegacySeconds(segment.EndSeconds, "segment end")!.Value
                };
            }).ToList();

            // An item is appended only after every check for it has passed; any exception abandons
            // the whole import rather than returning a partially converted project.
            project.Items.Add(item);
        }

        // The result is not validated here. Load passes it through Validate, which checks paths,
        // identities, options and ranges for converted and native projects alike.
        return project;
    }

    /// <summary>
    /// Converts optional legacy seconds to a TimeSpan. NaN, infinities and negatives are rejected
    /// with the field name in the message. TimeSpan.FromSeconds raises OverflowException for values
    /// beyond TimeSpan's range, and that is rewrapped so callers only handle InvalidDataException.
    /// For example, 90.5 gives 00:01:30.5.
    /// </summary>
    private static TimeSpan? LegacySeconds(double? seconds, string field)
    {
        // An absent value means media start or end for the converter schema.
        if (!seconds.HasValue) return null;
        if (!double.IsFinite(seconds.Value) || seconds.Value < 0)
            throw new InvalidDataException(
                "The legacy project contains an invalid " + field + ".");
        try
        {
            return TimeSpan.FromSeconds(seconds.Value);
        }
        catch (OverflowException ex)
        {
            throw new InvalidDataException(
                "The legacy project " + field + " exceeds the supported duration.", ex);
        }
    }

    /// <summary>
    /// Builds a dense track list whose positions are track indexes. Its length is the larger of the
    /// declared count and the number of entries, and indexes not described by an entry stay blank.
    /// Example: declaredCount 3, entries for indexes 0 and 2 and selectedIndex 2 give three tracks.
    /// Tracks 0 and 2 carry their language and title, track 1 is blank, and only track 2 is
    /// selected. With selectedIndex null, every track is selected.
    /// </summary>
    private static List<VideoProjectTrack> ImportLegacyTracks(
        List<LegacyCutterTrack> tracks,
        int declaredCount,
        int? selectedIndex)
    {
        if (tracks is null)
            throw new InvalidDataException(
                "A legacy project track list is missing.");
        // Taking the maximum keeps every saved entry addressable even when the declared count is
        // smaller; declared 1 with two entries gives 2. The per-type limit is checked on this
        // combined figure, and a negative declared count is refused on its own.
        int trackCount = Math.Max(declaredCount, tracks.Count);
        if (declaredCount < 0 || trackCount > MaximumTracksPerType)
            throw new InvalidDataException(
                $"A media item can contain at most {MaximumTracksPerType} audio tracks and subtitles.");
        // The selected index must point inside the rebuilt list. An index equal to trackCount,
        // such as 3 for three tracks, is refused, as is any index on an item with zero tracks.
        if (selectedIndex is not null
            && (selectedIndex < 0 || selectedIndex >= trackCount))
            throw new InvalidDataException(
                "The legacy project's selected audio track is invalid. Open the project in version 8.0 and select an available audio track.");

        // Rebuild full-size lists because the converter exposes track indexes directly.
        var result = Enumerable.Range(0, trackCount)
            .Select(index => new VideoProjectTrack
            {
                IsSelected = selectedIndex is null || selectedIndex == index
            })
            .ToList();
        // Each saved index may appear once. HashSet.Add returning false marks a duplicate, which
        // aborts the import just like a null entry or an index outside 0 to trackCount−1.
        var seen = new HashSet<int>();
        foreach (var track in tracks)
        {
            if (track is null || track.Index < 0
                || track.Index >= trackCount
                || !seen.Add(track.Index))
                throw new InvalidDataException(
                    "The legacy project contains invalid or duplicate track indexes.");
            // Overwrites the placeholder at the entry's own Index, so the final order follows
            // Index rather than the order of entries in the file. Selection is recomputed with the
            // same rule as for the placeholders.
            result[track.Index] = new VideoProjectTrack
            {
                Language = track.Language,
                Title = track.Title,
                IsSelected = selectedIndex is null
                    || selectedIndex == track.Index,
                IsDefault = track.Default,
                IsForced = track.Forced,
                IsOriginal = track.Original,
                IsCommentary = track.Commentary,
                IsHearingImpaired = track.HearingImpaired
            };
        }
        return result;
    }

    /// <summary>
    /// Snapshots a disc title for saving. Extent file paths are stored relative to the disc root
    /// via ToSafeRelativePath, which throws InvalidDataException if an extent resolves outside that
    /// root, so capture fails rather than recording such an extent. Segment timing, sector and
    /// angle data, chapters and track descriptors are assigned field by field into project types.
    /// </summary>
    private static VideoProjectDiscTitle CaptureDiscTitle(DiscSourceQueueItem source)
    {
        // This one resolved root is stored as SourceRoot and is also the base for every relative
        // extent path, so RestoreDiscTitle can recombine the two.
        string root = DiscSourceUtilities.FullDirectory(source.SourceRoot);
        return new VideoProjectDiscTitle
        {
            SourceRoot = root,
            Kind = source.Kind,
            TitleId = source.TitleId,
            DisplayName = source.DisplayName,
            Duration = source.Duration,
            Segments = source.Segments.Select(segment => new VideoProjectDiscSegment
            {
                Index = segment.Index,
                SourceId = segment.SourceId,
                Extents = segment.Extents.Select(extent => new VideoProjectDiscExtent
                {
                    RelativePath = ToSafeRelativePath(root, extent.FilePath),
                    ByteOffset = extent.ByteOffset,
                    ByteLength = extent.ByteLength
                }).ToList(),
                InPoint = segment.InPoint,
                OutPoint = segment.OutPoint,
                Duration = segment.Duration,
                FirstSector = segment.FirstSector,
                LastSector = segment.LastSector,
                Seamless = segment.Seamless,
                Angle = segment.Angle
            }).ToList(),
            Chapters = source.Chapters.Select(chapter => new VideoProjectDiscChapter
            {
                Number = chapter.Number,
                Name = chapter.Name,
                Start = chapter.Start,
                End = chapter.End
            }).ToList(),
            Tracks = source.Tracks.Select(track => new VideoProjectDiscTrack
            {
                Kind = track.Kind,
                LogicalIndex = track.LogicalIndex,
                StreamId = track.StreamId,
                Codec = track.Codec,
                Language = track.Language,
                IsDefault = track.IsDefault,
                IsForced = track.IsForced,
                IsSecondary = track.IsSecondary,
                Channels = track.Channels,
                SampleRate = track.SampleRate
            }).ToList()
        };
    }

    /// <summary>
    /// Rebuilds a live disc title from a saved one. ValidateDiscTitle runs first, so counts, ranges
    /// and relative paths are checked before any DiscSourceUtilities call. Each extent path is then
    /// recombined with the root returned by RequireSafeDirectory and passed through RequireSafeFile
    /// before it becomes a DiscSourceFileExtent. Segments, chapters and tracks keep their saved
    /// order.
    /// </summary>
    public static DiscSourceQueueItem RestoreDiscTitle(VideoProjectDiscTitle saved)
    {
        ValidateDiscTitle(saved);
        string root = DiscSourceUtilities.RequireSafeDirectory(saved.SourceRoot, saved.SourceRoot);
        var segments = saved.Segments.Select(segment => new DiscSourceSegment(
            segment.Index,
            segment.SourceId,
            segment.Extents.Select(extent => new DiscSourceFileExtent(
                DiscSourceUtilities.RequireSafeFile(root, ResolveRelativePath(
                    root, extent.RelativePath)),
                extent.ByteOffset,
                extent.ByteLength)).ToArray(),
            segment.InPoint,
            segment.OutPoint,
            segment.Duration,
            segment.FirstSector,
            segment.LastSector,
            segment.Seamless,
            segment.Angle)).ToArray();
        var chapters = saved.Chapters.Select(chapter => new DiscSourceChapter(
            chapter.Number, chapter.Name, chapter.Start, chapter.End)).ToArray();
        var tracks = saved.Tracks.Select(track => new DiscSourceTrack(
            track.Kind, track.LogicalIndex, track.StreamId, track.Codec,
            track.Language, track.IsDefault, track.IsForced,
            track.IsSecondary, track.Channels, track.SampleRate)).ToArray();
        return new DiscSourceQueueItem(root, saved.Kind, saved.TitleId,
            saved.DisplayName, saved.Duration, segments, chapters, tracks);
    }

    /// <summary>
    /// Builds the duplicate-detection key for disc rows from the full root path, the disc kind and
    /// the title ID. Two titles from one disc folder therefore get different keys, while the same
    /// title saved twice collides. Validate calls it only after ValidateDiscTitle has accepted the
    /// root as fully qualified.
    /// </summary>
    private static string DiscIdentity(VideoProjectDiscTitle saved)
        => $"disc|{Path.GetFullPath(saved.SourceRoot)}|{saved.Kind}|{saved.TitleId}";

    /// <summary>
    /// Checks a saved disc title's structure and ranges. Segments must be present and number at
    /// most 10,000, chapters at most 1,000, and tracks at most 768, which is three times the 256
    /// per-type limit. Each segment needs at least one extent, a non-negative index, an angle of 1
    /// or more, a non-negative InPoint and a later OutPoint.
    /// </summary>
    private static void ValidateDiscTitle(VideoProjectDiscTitle saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ValidatePath(saved.SourceRoot, "disc source root");
        if (!Path.IsPathFullyQualified(saved.SourceRoot))
            throw new InvalidDataException("The disc source root must be absolute.");
        if (!Enum.IsDefined(saved.Kind))
            throw new InvalidDataException("The project contains an unsupported disc source kind.");
        ValidateText(saved.TitleId, "disc title ID", false, 256);
        ValidateText(saved.DisplayName, "disc title name", false, 256);
        if (saved.Duration <= TimeSpan.Zero)
            throw new InvalidDataException("The disc title duration must be positive.");
        if (saved.Segments is null || saved.Segments.Count == 0 ||
            saved.Segments.Count > MaximumDiscSegmentsPerItem)
            throw new InvalidDataException("The disc title segment list is missing or exceeds the safe limit.");
        if (saved.Chapters is null || saved.Chapters.Count > MaximumChaptersPerItem)
            throw new InvalidDataException("The disc title chapter list is missing or exceeds the safe limit.");
        if (saved.Tracks is null || saved.Tracks.Count > MaximumTracksPerType * 3)
            throw new InvalidDataException("The disc title track list is missing or exceeds the safe limit.");

        // Extents are counted across all segments of the title, so the 50,000 limit applies per
        // title. The checked addition throws instead of wrapping.
        int extents = 0;
        foreach (var segment in saved.Segments)
        {
            if (segment is null || segment.Extents is null || segment.Extents.Count == 0)
                throw new InvalidDataException("A disc title segment has no extents.");
            ValidateText(segment.SourceId, "disc segment source ID", false, 256);
            if (segment.Index < 0 || segment.Angle < 1 ||
                segment.InPoint < TimeSpan.Zero ||
                segment.OutPoint <= segment.InPoint || segment.Duration <= TimeSpan.Zero)
                throw new InvalidDataException("A disc title segment contains invalid timing or angle data.");
            extents = checked(extents + segment.Extents.Count);
            if (extents > MaximumDiscExtentsPerItem)
                throw new InvalidDataException("The disc title contains too many file extents.");
            foreach (var extent in segment.Extents)
            {
                if (extent is null || extent.ByteOffset < 0 || extent.ByteLength <= 0)
                    throw new InvalidDataException("A disc title extent contains an invalid byte range.");
                // Offset plus length must fit in a long. For example, offset long.MaxValue − 10
                // with length 20 overflows, and the OverflowException is rewrapped as
                // InvalidDataException.
                try { _ = checked(extent.ByteOffset + extent.ByteLength); }
                catch (OverflowException ex)
                {
                    throw new InvalidDataException("A disc title extent overflows its source file.", ex);
                }
                // Each extent path is checked against the saved root here, so ResolveRelativePath
                // in RestoreDiscTitle later receives only paths already shown to stay under that
                // root.
                ValidateRelativePath(saved.SourceRoot, extent.RelativePath);
            }
        }
        foreach (var chapter in saved.Chapters)
        {
            // Chapter numbers may be zero, and names may be empty but may not exceed 256
            // characters or contain control characters.
            if (chapter is null || chapter.Number < 0 || chapter.Start < TimeSpan.Zero ||
                chapter.End <= chapter.Start)
                throw new InvalidDataException("A disc title chapter contains invalid timing data.");
            ValidateText(chapter.Name, "disc chapter name", true, 256);
        }
        foreach (var track in saved.Tracks)
        {
            // Enum.IsDefined rejects numeric kinds outside the declared members. Channels are
            // limited to 0–256 and sample rate to 0–768,000, and zero is accepted for both.
            if (track is null || !Enum.IsDefined(track.Kind) || track.LogicalIndex < 0)
                throw new InvalidDataException("A disc title track contains invalid identity data.");
            ValidateText(track.Codec, "disc track codec", false, 128);
            ValidateText(track.Language, "disc track language", true, 32);
            if (track.Channels is < 0 or > 256 || track.SampleRate is < 0 or > 768000)
                throw new InvalidDataException("A disc title track contains unsupported audio properties.");
        }
    }

    /// <summary>
    /// Turns an absolute extent path into one relative to the disc root, then checks it with the
    /// same routine used on load. An extent that resolves outside the root is rejected. So is one
    /// on another drive, because GetRelativePath leaves such a path fully qualified.
    /// </summary>
    private static string ToSafeRelativePath(string root, string path)
    {
        string normalizedRoot = DiscSourceUtilities.FullDirectory(root);
        string target = Path.GetFullPath(path);
        string relative = Path.GetRelativePath(normalizedRoot, target);
        ValidateRelativePath(normalizedRoot, relative);
        return relative;
    }

    /// <summary>
    /// Validates before combining, so the returned full path lies under the root by the same prefix
    /// rule.
    /// </summary>
    private static string ResolveRelativePath(string root, string relative)
    {
        ValidateRelativePath(root, relative);
        return Path.GetFullPath(Path.Combine(root, relative));
    }

    /// <summary>
    /// Rejects empty, overlong, control-character and fully qualified values. It then combines the
    /// value with the root and requires the full result to begin with the root followed by a
    /// directory separator, compared case-insensitively. A path that climbs out with .. segments
    /// resolves outside the root and is refused.
    /// </summary>
    private static void ValidateRelativePath(string root, string relative)
    {
        ValidateText(relative, "disc extent relative", false, MaximumPathLength);
        if (Path.IsPathFullyQualified(relative))
            throw new InvalidDataException("A disc extent path must be relative to its source root.");
        string normalizedRoot = DiscSourceUtilities.FullDirectory(root);
        string target = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
        // Appending the separator keeps a sibling folder whose name merely begins with the root's
        // name, such as Disc2 next to Disc, from passing the prefix test.
        if (!target.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A disc extent path escapes its source root.");
    }

    /// <summary>
    /// Reconstructs an online queue entry from already-captured project metadata.
    /// Returns null when the saved item has no online source.
    /// </summary>
    public static MediaItem? RestoreOnlineItem(VideoProjectItem saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        if (saved.OnlineSource is null)
            return null;

        // The row is built from the saved online snapshot by OnlineSourcePreparationService, then
        // ApplyItem layers the saved edits on top. ApplyItem's online branch decides how tracks
        // are restored.
        MediaItem item = OnlineSourcePreparationService.CreateMediaItem(saved.OnlineSource);
        ApplyItem(item, saved);
        return item;
    }

    /// <summary>Validates one online source snapshot, including its download options.</summary>
    internal static void ValidateOnlineInputSource(OnlineInputSource source)
    {
        // The address may be up to 4,096 characters and the title up to 1,024. The identifier and
        // format description may be empty, but the codecs may not.
        ValidateText(source.Url, "online source address", false, 4096);
        OnlineInputSource.CanonicalizeUrl(source.Url);
        ValidateText(source.Title, "online source title", false, 1024);
        ValidateText(source.MediaId, "online media identifier", true, 256);
        ValidateText(source.InputFormatDescription, "online input format", true, 1024);
        ValidateText(source.VideoCodec, "online video codec", false, 128);
        ValidateText(source.AudioCodec, "online audio codec", false, 128);

        // Only absolute HTTPS thumbnails without user information are accepted.
        if (source.ThumbnailUrl is not null)
        {
            // An empty or whitespace thumbnail passes the text check and skips the URI test. Any
            // other value must parse as an absolute https URI without user information, so an http
            // address or one carrying user:pass@ is refused.
            ValidateText(source.ThumbnailUrl, "online thumbnail address", true, 2048);
            if (!string.IsNullOrWhiteSpace(source.ThumbnailUrl) &&
                (!Uri.TryCreate(source.ThumbnailUrl, UriKind.Absolute, out Uri? thumbnail) ||
                 thumbnail.Scheme != Uri.UriSchemeHttps ||
                 !string.IsNullOrEmpty(thumbnail.UserInfo)))
                throw new InvalidDataException("The online thumbnail address is invalid.");
        }

        // Keep only finite, bounded probe values.
        if (source.DurationSeconds is { } durationSeconds &&
            !IsFiniteInRange(durationSeconds, 0, 365 * 24 * 60 * 60) ||
            source.Fps is { } fps && !IsFiniteInRange(fps, 0, 1000) ||
            source.Width is < 0 or > 100_000 || source.Height is < 0 or > 100_000 ||
            source.EstimatedFileSizeBytes is < 0)
            throw new InvalidDataException("The online source metadata is outside the supported range.");
        // In the range test above, && binds tighter than ||, so each nullable probe value is
        // checked only when present. A null Fps passes, while a duration above 31,536,000 seconds
        // (365 days) or a width of 100,001 fails. A source must also report at least one of video
        // or audio.
        if (!source.HasVideo && !source.HasAudio)
            throw new InvalidDataException("The online source contains no media streams.");
        if (source.DownloadOptions is null)
            throw new InvalidDataException("The online source download options are missing.");
        // Building the format arguments exercises the saved download options, and the arguments
        // themselves are discarded. An ArgumentException from that builder is converted so project
        // loading reports a single exception type.
        try { OnlineMediaService.BuildFormatArguments(source.DownloadOptions, false); }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("The online source download options are invalid.", ex);
        }
    }

    /// <summary>
    /// Used while an online row still awaits download and has no probed tracks to match against.
    /// The target is emptied and refilled in saved order, and a null saved list leaves it empty. In
    /// contrast, ApplyTracks only overwrites positions that already exist.
    /// </summary>
    private static void RestorePendingOnlineTracks(
        List<MediaTrackMetadata> target,
        IReadOnlyList<VideoProjectTrack>? saved)
    {
        // A pending online download has no probed tracks yet, so the saved track list replaces the current one as-is.
        target.Clear();
        if (saved is null)
            return;
        foreach (var track in saved)
            target.Add(new MediaTrackMetadata(
                track.Language,
                track.Title,
                track.IsSelected,
                track.IsDefault,
                track.IsForced,
                track.IsOriginal,
                track.IsCommentary,
                track.IsHearingImpaired,
                track.IsVisualImpaired));
    }

    /// <summary>
    /// Optional hook invoked with the temporary file path after the bytes are flushed and before
    /// the file is committed over the destination. When it is null, Save skips it.
    /// </summary>
    internal static System.Action<string>? BeforeProjectCommitForTests { get; set; }

    /// <summary>
    /// Fixed autosave location owned by this application.
    /// </summary>
    public static string RecoveryPath => AppDataPaths.UnderProduct(
        "queue-recovery.fvcjproject");

    /// <summary>
    /// Writes a user-selected project without leaving a partially-written file if persistence fails.
    /// </summary>
    public static void Save(string path, VideoProject project)
    {
        // Validate runs before the version and timestamp are stamped, so a rejected project is
        // left unchanged. An accepted one is changed in place to FormatVersion 2 and the current
        // UTC time, even if writing later fails.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Validate(project);
        project.FormatVersion = 2;
        project.SavedUtc = DateTimeOffset.UtcNow;

        // The 4,194,304-byte limit is enforced on the serialized bytes before any file is created.
        // It matches the limit Load applies, so Save does not write a file that Load would refuse
        // for size.
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(project, JsonOptions);
        if (content.Length > MaximumProjectBytes)
            throw new InvalidDataException("The project exceeds the safe size limit.");
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidDataException("The project destination folder is invalid.");
        // Creates any missing parent folders; an existing folder is left as is.
        Directory.CreateDirectory(directory);

        // A unique sibling file keeps accidental duplicate saves race-free.
        string temporaryPath = Path.Combine(directory,
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.save.tmp");
        // The temporary name takes the form .movie.fvcjproject.<32 hex digits>.save.tmp in the
        // destination's own folder, so the later rename or replace stays within one folder.
        try
        {
            // CreateNew fails if the name already exists rather than truncating another file.
            // WriteThrough plus Flush(true) push the bytes to the device before the file is
            // swapped in.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }

            BeforeProjectCommitForTests?.Invoke(temporaryPath);

            // An existing destination is swapped with File.Replace, which consumes the temporary
            // file; passing null as the backup keeps no copy of the old content. Otherwise the
            // file is moved without overwrite, falling back to Replace if another writer created
            // the destination in between.
            if (File.Exists(fullPath))
            {
                File.Replace(temporaryPath, fullPath, null, ignoreMetadataErrors: true);
            }
            else
            {
                try { File.Move(temporaryPath, fullPath, overwrite: false); }
                catch (IOException) when (File.Exists(fullPath))
                {
                    // Another process created the destination after the preflight, so replace it instead.
                    File.Replace(temporaryPath, fullPath, null, ignoreMetadataErrors: true);
                }
            }
        }
        finally
        {
            // Runs on every exit path. After a successful commit the temporary file no longer
            // exists, so deletion only happens when writing or committing failed. Any delete error
            // is swallowed so that the original exception, if there is one, propagates.
            if (File.Exists(temporaryPath))
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch
                {
                    // The temporary file has no project meaning and is deliberately unique.
                }
            }
        }
    }

    /// <summary>
    /// Reads a project after enforcing size, structure and semantic limits.
    /// </summary>
    public static VideoProject Load(string path)
    {
        // Size is checked from file metadata before opening, so an empty or oversized file is
        // refused without being read. The limit is the same MaximumProjectBytes that Save uses.
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("The project file does not exist.", path);
        if (file.Length <= 0)
            throw new InvalidDataException("The project file is empty.");
        if (file.Length > MaximumProjectBytes)
            throw new InvalidDataException("The project file exceeds the safe size limit.");

        // FileShare.Read lets others read the file while this reader holds it but blocks writers.
        // The stream is disposed when the method returns.
        using var stream = new FileStream(file.FullName, FileMode.Open,
            FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        VideoProject? project;
        try
        {
            // The whole file is parsed into a JsonDocument first so the version marker can be read
            // before a typed binding is chosen. The document is disposed when the try block ends.
            using var document = JsonDocument.Parse(stream,
                new JsonDocumentOptions { MaxDepth = JsonOptions.MaxDepth });
            JsonElement root = document.RootElement;

            // Reads only the version marker; the typed bind happens in the chosen importer.
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(
                    "The project file must contain a project object.");
            // SchemaVersion is checked first, so a document carrying both markers goes to the
            // legacy importer, which then refuses it as mixed. A document with neither marker is
            // refused.
            if (root.TryGetProperty("SchemaVersion", out _))
                project = ImportLegacyCutterProject(root);
            else if (root.TryGetProperty("FormatVersion", out _))
                project = root.Deserialize<VideoProject>(JsonOptions)
                    ?? throw new InvalidDataException(
                        "The project file is empty.");
            else
                throw new InvalidDataException(
                    "The project file has no supported version marker.");
        }
        catch (JsonException ex)
        {
            // Only JsonException is rewrapped here. InvalidDataException thrown by the importer or
            // by the null checks passes through unchanged.
            throw new InvalidDataException(
                "The project file contains invalid or excessively nested data.", ex);
        }

        // Native and converted projects go through the same Validate that Save uses, so any
        // project Load returns also meets the checks of a later Save.
        Validate(project);
        return project;
    }

    /// <summary>
    /// Validates a whole project: version, non-null lists and options, and at most 1,000 items. It
    /// then checks each item's paths, source kind, identity, ranges, tracks, segments and chapters.
    /// Segments are also totalled across items, so 25 items of 400 segments each reach the 10,000
    /// ceiling and one more segment fails.
    /// </summary>
    private static void Validate(VideoProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Format 1 is accepted alongside 2; legacy cutter documents arrive here already stamped as
        // 2.
        if (project.FormatVersion is not (1 or 2))
            throw new InvalidDataException("This project file version is not supported.");
        if (project.Items is null)
            throw new InvalidDataException("The project item list is missing.");
        if (project.Options is null)
            throw new InvalidDataException("The project options are missing.");
        if (project.Items.Count > MaximumItems)
            throw new InvalidDataException($"A project can contain at most {MaximumItems} items.");

        ValidateOptions(project.Options);

        // Collect each row's source identity so the same source cannot be queued twice.
        var mediaPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int totalSegments = 0;
        // Identities go into a case-insensitive set, so two file paths differing only in letter
        // case are treated as one source, and the second row is refused.
        foreach (var item in project.Items)
        {
            if (item is null) throw new InvalidDataException("The project contains a null item.");
            ValidatePath(item.FilePath, "media");
            ValidateOptionalPath(item.OutputPath, "output");
            // FilePath must be fully qualified even for disc and online rows; for disc rows,
            // CaptureItem stores the disc root there.
            if (!Path.IsPathFullyQualified(item.FilePath))
                throw new InvalidDataException("Every media path must be absolute.");
            string normalizedPath = Path.GetFullPath(item.FilePath);
            // ValidateDiscTitle runs before the identity is built, because DiscIdentity calls
            // GetFullPath on the root and relies on it being fully qualified.
            if (item.DiscTitle is not null) ValidateDiscTitle(item.DiscTitle);
            // Online rows retain their non-filesystem source URI and its exact output options.
            if (item.OnlineSource is not null)
            {
                if (item.DiscTitle is not null)
                    throw new InvalidDataException(
                        "A queue item cannot be both an online and a disc source.");
                ValidateOnlineInputSource(item.OnlineSource);
            }

            // Keep distinct files distinct, but also preserve duplicate DVD/Blu-ray titles from one folder.
            string mediaIdentity = item.OnlineSource?.SourceIdentity ??
                (item.DiscTitle is null ? normalizedPath : DiscIdentity(item.DiscTitle));
            // The identity used is the online source's SourceIdentity when present, otherwise the
            // DiscIdentity key, otherwise the normalized file path. Two disc titles sharing one
            // FilePath therefore differ by TitleId.
            if (!mediaPaths.Add(mediaIdentity))
                throw new InvalidDataException("The project contains a duplicate media or disc-title identity.");
            ValidateOptionalPath(item.SubtitlePath, "subtitle");
            // The language is checked with allowEmpty false, so a null or blank language is
            // refused for every item, whether or not SubtitlePath is set.
            ValidateText(item.SubtitleLanguage, "subtitle language", false, 32);
            ValidateText(item.SubtitleTitle, "subtitle title", true, 256);
            ValidateOptionalPath(item.WatermarkPath, "watermark");
            if (!Enum.IsDefined(item.Rotation) || !Enum.IsDefined(item.WatermarkPlacement))
                throw new InvalidDataException(
                    "The project contains an unsupported rotation or watermark placement.");
            // A trim start may be zero, but a trim end must be strictly positive, and when both
            // are set the end must exceed the start. For example, start 10 s with end 5 s fails. A
            // null bound is not checked.
            if (item.TrimStart is TimeSpan s && s < TimeSpan.Zero)
                throw new InvalidDataException("Trim start cannot be negative.");
            if (item.TrimEnd is TimeSpan e && e <= TimeSpan.Zero)
                throw new InvalidDataException("Trim end must be after zero.");
            if (item.TrimStart is TimeSpan start && item.TrimEnd is TimeSpan end && end <= start)
                throw new InvalidDataException("Trim end must be later than trim start.");
            // Each crop edge is limited to 0–100,000, the same ceiling used for online width and
            // height.
            if (item.CropLeft < 0 || item.CropTop < 0 || item.CropRight < 0 || item.CropBottom < 0
                || item.CropLeft > 100_000 || item.CropTop > 100_000
                || item.CropRight > 100_000 || item.CropBottom > 100_000)
                throw new InvalidDataException("Crop values are outside the supported range.");
            // X and Y are fractions from 0 to 1, and scale and opacity are percentages from 0 to
            // 100; NaN and infinities fail IsFiniteInRange.
            if (!IsFiniteInRange(item.WatermarkX, 0, 1) || !IsFiniteInRange(item.WatermarkY, 0, 1) ||
                !IsFiniteInRange(item.WatermarkScalePercent, 0, 100) ||
                !IsFiniteInRange(item.WatermarkOpacityPercent, 0, 100))
                throw new InvalidDataException("Watermark values are outside the supported range.");
            // Strength levels run from 0 to 3 and brightness from −1 to 1. Contrast and gamma run
            // from 0.1 to 3, saturation from 0 to 3 and hue from −180 to 180 degrees. Gain runs
            // from −30 to +20 dB and each fade from 0 to 60 seconds. All bounds are inclusive.
            if (item.DenoiseStrength is < 0 or > 3 || item.DebandStrength is < 0 or > 3 ||
                item.SharpenStrength is < 0 or > 3 ||
                !IsFiniteInRange(item.Brightness, -1, 1) ||
                !IsFiniteInRange(item.Contrast, 0.1, 3) ||
                !IsFiniteInRange(item.Saturation, 0, 3) ||
                !IsFiniteInRange(item.Gamma, 0.1, 3) ||
                !IsFiniteInRange(item.HueDegrees, -180, 180) ||
                !IsFiniteInRange(item.AudioGainDb, -30, 20) ||
                !IsFiniteInRange(item.FadeInSeconds, 0, 60) ||
                !IsFiniteInRange(item.FadeOutSeconds, 0, 60))
                throw new InvalidDataException("Video effect values are outside the supported range.");
            if (item.Segments is null)
                throw new InvalidDataException("A project segment list is missing.");
            if (item.Chapters is null)
                throw new InvalidDataException("A project chapter list is missing.");
            if (item.AudioTracks is null || item.SubtitleTracks is null)
                throw new InvalidDataException("A project track list is missing.");
            // Per-item job options are optional, but when present they must name a known preset
            // and a valid output directory.
            if (item.JobOptions is not null) ValidateJobOptions(item.JobOptions);
            // Audio and subtitle lists are capped separately at 256 entries each. Every entry is
            // then checked for null, for a language of at most 32 characters and for a title of at
            // most 256.
            if (item.AudioTracks.Count > MaximumTracksPerType ||
                item.SubtitleTracks.Count > MaximumTracksPerType)
                throw new InvalidDataException(
                    $"A media item can contain at most {MaximumTracksPerType} audio tracks and subtitles.");
            foreach (var track in item.AudioTracks.Concat(item.SubtitleTracks))
            {
                if (track is null) throw new InvalidDataException("The project contains a null track.");
                ValidateText(track.Language, "track language", true, 32);
                ValidateText(track.Title, "track title", true, 256);
            }
            if (item.Segments.Count > MaximumSegmentsPerItem)
                throw new InvalidDataException(
                    $"A media item can contain at most {MaximumSegmentsPerItem} segments.");
            // The checked addition protects the running total across items before it is compared
            // with the per-project ceiling.
            totalSegments = checked(totalSegments + item.Segments.Count);
            if (totalSegments > MaximumTotalSegments)
                throw new InvalidDataException(
                    $"A project can contain at most {MaximumTotalSegments} segments.");
            foreach (var segment in item.Segments)
            {
                if (segment is null) throw new InvalidDataException("The project contains a null segment.");
                ValidateText(segment.Name, "segment name", true, MaximumTextLength);
                // A segment needs a non-negative start and a strictly later end, so a zero-length
                // segment such as 5 s to 5 s is refused. Chapters below follow the same rule.
                if (segment.Start < TimeSpan.Zero || segment.End <= segment.Start)
                    throw new InvalidDataException("Every segment must have a non-negative start and a later end.");
            }
            if (item.Chapters.Count > MaximumChaptersPerItem)
                throw new InvalidDataException(
                    $"A media item can contain at most {MaximumChaptersPerItem} chapters.");
            foreach (var chapter in item.Chapters)
            {
                if (chapter is null) throw new InvalidDataException("The project contains a null chapter.");
                ValidateText(chapter.Title, "chapter title", true, 256);
                if (chapter.Start < TimeSpan.Zero || chapter.End <= chapter.Start)
                    throw new InvalidDataException("Every chapter must have a non-negative start and a later end.");
            }
        }
    }

    /// <summary>
    /// Checks the project-wide output options. Mode may be empty, cut or join. The preset ID must
    /// match a catalog entry by ordinal, case-sensitive comparison, and the three strategy strings
    /// must parse into their enums. Quality 13 or 37 fails, while 14 and 36 pass.
    /// </summary>
    private static void ValidateOptions(VideoProjectOptions options)
    {
        if (options.Mode is not ("" or "cut" or "join"))
            throw new InvalidDataException("The project contains an unsupported cut/join workspace mode.");
        ValidateText(options.PresetId, "preset", false, MaximumTextLength);
        if (!PresetCatalog.All.Any(preset => preset.Id.Equals(options.PresetId, StringComparison.Ordinal)))
            throw new InvalidDataException("The project references an unknown output preset.");
        // An empty output directory is allowed here, unlike per-job options, where ValidatePath
        // requires one.
        if (!string.IsNullOrWhiteSpace(options.OutputDirectory))
            ValidatePath(options.OutputDirectory, "output directory");
        ValidateText(options.Resolution, "resolution", false, MaximumTextLength);
        ValidateText(options.FrameRate, "frame rate", false, MaximumTextLength);
        ValidateText(options.AudioBitrate, "audio bitrate", false, MaximumTextLength);
        ValidateText(options.HdrHandling, "HDR handling", false, MaximumTextLength);
        ValidateText(options.RateMode, "rate mode", false, MaximumTextLength);
        ValidateText(options.JoinStrategy, "join strategy", false, MaximumTextLength);
        if (!Enum.TryParse<HdrHandling>(options.HdrHandling, out _)
            || !Enum.TryParse<EncodingRateMode>(options.RateMode, out _)
            || !Enum.TryParse<JoinStrategy>(options.JoinStrategy, out _))
            throw new InvalidDataException("The project contains an unsupported HDR, rate-control or join mode.");
        if (options.Quality is < 14 or > 36
            || options.VideoBitrateKbps is < 100 or > 200_000
            || options.TargetSizeMb is < 1 or > 1_000_000)
            throw new InvalidDataException("One or more output values are outside the supported range.");
    }

    /// <summary>
    /// Validates per-item job options, which hold enums directly, so Enum.IsDefined is used instead
    /// of parsing. Unlike the project options, the output directory is mandatory and the audio
    /// bitrate is a number from 0 to 10,000.
    /// </summary>
    private static void ValidateJobOptions(JobConversionOptions options)
    {
        ValidateText(options.PresetId, "job preset", false, MaximumTextLength);
        if (!PresetCatalog.All.Any(preset => preset.Id == options.PresetId))
            throw new InvalidDataException("A job references an unknown output preset.");
        ValidatePath(options.OutputDirectory, "job output directory");
        ValidateText(options.Resolution, "job resolution", false, MaximumTextLength);
        ValidateText(options.FrameRate, "job frame rate", false, MaximumTextLength);
        if (!Enum.IsDefined(options.HdrHandling) || !Enum.IsDefined(options.RateMode)
            || options.Quality is < 14 or > 36
            || options.AudioBitrate is < 0 or > 10_000
            || options.VideoBitrateKbps is < 100 or > 200_000
            || options.TargetSizeMb is < 1 or > 1_000_000)
            throw new InvalidDataException("A job contains output values outside the supported range.");
    }

    /// <summary>
    /// Null, empty and whitespace values count as absent; anything else must pass ValidatePath.
    /// </summary>
    private static void ValidateOptionalPath(string? value, string field)
    {
        if (!string.IsNullOrWhiteSpace(value)) ValidatePath(value, field);
    }

    /// <summary>
    /// Applies the text rules with the 32,000-character limit, then asks Path.GetFullPath to
    /// interpret the string. The three exception types it raises for bad syntax are rewrapped, and
    /// the resolved path itself is discarded.
    /// </summary>
    private static void ValidatePath(string value, string field)
    {
        ValidateText(value, field + " path", false, MaximumPathLength);
        try
        {
            // Reject malformed Windows syntax but deliberately do not probe the local or network file system.
            _ = Path.GetFullPath(value);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidDataException("The " + field + " path is invalid.", ex);
        }
    }

    /// <summary>
    /// Shared text rule. With allowEmpty false, null, empty and whitespace-only values are refused;
    /// with it true, they pass. Any non-empty value longer than maximumLength or containing a
    /// control character such as a tab or newline is refused. For example, a 33-character language
    /// code fails where the limit is 32.
    /// </summary>
    private static void ValidateText(string? value, string field, bool allowEmpty,
        int maximumLength = MaximumTextLength)
    {
        if (!allowEmpty && string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException("The " + field + " is missing.");
        if (value is not null && value.Length > 0
                              && (value.Length > maximumLength
                                  || value.Any(char.IsControl)))
            throw new InvalidDataException(
                "The " + field + " is too long or contains control characters.");
    }

    /// <summary>
    /// Inclusive at both ends and false for NaN or infinities: (1.0, 0, 1) gives true and (NaN, 0,
    /// 1) gives false.
    /// </summary>
    private static bool IsFiniteInRange(double value, double minimum, double maximum) =>
        double.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// Captures a media row without requiring a live media object lifetime.
    /// </summary>
    public static VideoProjectItem CaptureItem(
        MediaItem item, DiscSourceQueueItem? discTitle = null)
        => new()
        {
            FilePath = discTitle is null ? item.FilePath :
                DiscSourceUtilities.FullDirectory(discTitle.SourceRoot),
            OutputPath = item.OutputPath,
            DiscTitle = discTitle is null ? null : CaptureDiscTitle(discTitle),
            // Remote URIs and the complete source-aware output snapshot are preserved instead of a nonexistent local filename.
            OnlineSource = item.OnlineSource,
            TrimStart = item.TrimStart,
            TrimEnd = item.TrimEnd,
            Rotation = item.Rotation,
            CropLeft = item.CropLeft,
            CropTop = item.CropTop,
            CropRight = item.CropRight,
            CropBottom = item.CropBottom,
            SubtitlePath = item.SubtitlePath,
            BurnSubtitles = item.BurnSubtitles,
            SubtitleLanguage = item.SubtitleLanguage,
            SubtitleTitle = item.SubtitleTitle,
            SubtitleDefault = item.SubtitleDefault,
            SubtitleForced = item.SubtitleForced,
            NormalizeAudio = item.NormalizeAudio,
            Deinterlace = item.Deinterlace,
            Detelecine = item.Detelecine,
            DenoiseStrength = item.DenoiseStrength,
            DebandStrength = item.DebandStrength,
            SharpenStrength = item.SharpenStrength,
            Brightness = item.Brightness,
            Contrast = item.Contrast,
            Saturation = item.Saturation,
            Gamma = item.Gamma,
            HueDegrees = item.HueDegrees,
            Grayscale = item.Grayscale,
            AudioGainDb = item.AudioGainDb,
            AudioNoiseReduction = item.AudioNoiseReduction,
            AudioCompressor = item.AudioCompressor,
            FadeInSeconds = item.FadeInSeconds,
            FadeOutSeconds = item.FadeOutSeconds,
            WatermarkPath = item.WatermarkPath,
            WatermarkPlacement = item.WatermarkPlacement,
            WatermarkX = item.WatermarkX,
            WatermarkY = item.WatermarkY,
            WatermarkScalePercent = item.WatermarkScalePercent,
            WatermarkOpacityPercent = item.WatermarkOpacityPercent,
            AudioTracks = item.AudioTracks.Select(CaptureTrack).ToList(),
            SubtitleTracks = item.SubtitleTracks.Select(CaptureTrack).ToList(),
            JobOptions = item.JobOptions,
            Segments = item.Segments.Select(segment => new VideoProjectSegment
            {
                Name = segment.Name,
                Start = segment.Start,
                End = segment.End
            }).ToList(),
            Chapters = item.Chapters.Select(chapter => new VideoProjectChapter
            {
                Title = chapter.Title,
                Start = chapter.Start,
                End = chapter.End,
                IsIncluded = chapter.IsIncluded
            }).ToList()
        };

    /// <summary>
    /// Applies saved preparation settings while deliberately preserving the row's selected converter behavior.
    /// </summary>
    public static void ApplyItem(MediaItem item, VideoProjectItem saved)
    {
        // FilePath, OnlineSource and DiscTitle are not touched, so the row keeps its current
        // source, and no range checks happen here. Saved values are checked by Load's Validate.
        item.OutputPath = saved.OutputPath;
        item.TrimStart = saved.TrimStart;
        item.TrimEnd = saved.TrimEnd;
        item.Rotation = saved.Rotation;
        item.CropLeft = saved.CropLeft;
        item.CropTop = saved.CropTop;
        item.CropRight = saved.CropRight;
        item.CropBottom = saved.CropBottom;
        item.SubtitlePath = saved.SubtitlePath;
        item.BurnSubtitles = saved.BurnSubtitles;
        item.SubtitleLanguage = saved.SubtitleLanguage;
        item.SubtitleTitle = saved.SubtitleTitle;
        item.SubtitleDefault = saved.SubtitleDefault;
        item.SubtitleForced = saved.SubtitleForced;
        item.NormalizeAudio = saved.NormalizeAudio;
        item.Deinterlace = saved.Deinterlace;
        item.Detelecine = saved.Detelecine;
        item.DenoiseStrength = saved.DenoiseStrength;
        item.DebandStrength = saved.DebandStrength;
        item.SharpenStrength = saved.SharpenStrength;
        item.Brightness = saved.Brightness;
        item.Contrast = saved.Contrast;
        item.Saturation = saved.Saturation;
        item.Gamma = saved.Gamma;
        item.HueDegrees = saved.HueDegrees;
        item.Grayscale = saved.Grayscale;
        item.AudioGainDb = saved.AudioGainDb;
        item.AudioNoiseReduction = saved.AudioNoiseReduction;
        item.AudioCompressor = saved.AudioCompressor;
        item.FadeInSeconds = saved.FadeInSeconds;
        item.FadeOutSeconds = saved.FadeOutSeconds;
        item.WatermarkPath = saved.WatermarkPath;
        item.WatermarkPlacement = saved.WatermarkPlacement;
        item.WatermarkX = saved.WatermarkX;
        item.WatermarkY = saved.WatermarkY;
        item.WatermarkScalePercent = saved.WatermarkScalePercent;
        item.WatermarkOpacityPercent = saved.WatermarkOpacityPercent;
        // Online rows still awaiting download take the saved track list wholesale. All other rows
        // keep their probed tracks and only receive saved flags and tags by position.
        if (item.IsOnlineSource && item.NeedsOnlineDownload)
        {
            RestorePendingOnlineTracks(item.AudioTracks, saved.AudioTracks);
            RestorePendingOnlineTracks(item.SubtitleTracks, saved.SubtitleTracks);
        }
        else
        {
            ApplyTracks(item.AudioTracks, saved.AudioTracks);
            ApplyTracks(item.SubtitleTracks, saved.SubtitleTracks);
        }
        // JobOptions is replaced outright, becoming null when the saved item had none.
        item.JobOptions = saved.JobOptions;

        // Segments and chapters are cleared and rebuilt in saved order, so a saved item with empty
        // lists leaves the row with none.
        item.Segments.Clear();
        foreach (var segment in saved.Segments)
            item.Segments.Add(new MediaSegment
            {
                Name = segment.Name,
                Start = segment.Start,
                End = segment.End
            });
        item.Chapters.Clear();
        foreach (var chapter in saved.Chapters)
            item.Chapters.Add(new MediaChapter
            {
                Title = chapter.Title,
                Start = chapter.Start,
                End = chapter.End,
                IsIncluded = chapter.IsIncluded
            });
        // Called once, after every field, track, segment and chapter is in place.
        item.NotifyEditSummary();
    }

    /// <summary>
    /// Snapshots one track's tags and flags. Codec is not stored, and ApplyTracks takes it from the
    /// live track instead.
    /// </summary>
    private static VideoProjectTrack CaptureTrack(MediaTrackMetadata track) => new()
    {
        Language = track.Language,
        Title = track.Title,
        IsSelected = track.IsSelected,
        IsDefault = track.IsDefault,
        IsForced = track.IsForced,
        IsOriginal = track.IsOriginal,
        IsCommentary = track.IsCommentary,
        IsHearingImpaired = track.IsHearingImpaired,
        IsVisualImpaired = track.IsVisualImpaired
    };

    /// <summary>
    /// Overwrites only the positions both lists have. With 4 live tracks and 2 saved, tracks 2 and
    /// 3 keep their current values; with 2 live and 3 saved, the third saved entry is dropped. A
    /// null or empty saved list changes nothing.
    /// </summary>
    private static void ApplyTracks(List<MediaTrackMetadata> target,
        IReadOnlyList<VideoProjectTrack>? saved)
    {
        if (saved is null || saved.Count == 0) return;
        for (int count = Math.Min(target.Count, saved.Count), i = 0; i < count; i++)
        {
            var track = saved[i];

            // Keep the detected codec but restore user selections and tags.
            target[i] = new MediaTrackMetadata(track.Language, track.Title,
                track.IsSelected, track.IsDefault, track.IsForced, track.IsOriginal,
                track.IsCommentary, track.IsHearingImpaired, track.IsVisualImpaired)
            { Codec = target[i].Codec };
        }
    }

    /// <summary>
    /// Binding target for the SchemaVersion 1 root. Property initializers supply the values used
    /// when a field is missing from the file. Items stays as raw JSON elements so each item can be
    /// bound into two shapes.
    /// </summary>
    private sealed class LegacyCutterProject
    {
        public DateTimeOffset SavedUtc { get; set; } = DateTimeOffset.UtcNow;
        public string? Mode { get; set; } = "cut";
        public string OutputDirectory { get; set; } = string.Empty;
        public string PresetId { get; set; } = "mp4-h264";
        public string Resolution { get; set; } = "Same as source";
        public string FrameRate { get; set; } = "Same as source";
        public string AudioBitrate { get; set; } = "192 kbps";
        public int Quality { get; set; } = 22;
        public bool UseHardwareAcceleration { get; set; } = true;
        public bool PreserveMetadata { get; set; } = true;
        public bool PreserveAllTracks { get; set; } = true;
        public string HdrHandling { get; set; } = "Auto";
        public List<JsonElement> Items { get; set; } = new();
    }

    /// <summary>
    /// Per-item fields that the current schema lacks or names differently: seconds as doubles,
    /// scalar track counts, the selected audio index and the playback speed. PlaybackSpeed starts
    /// at 1, so items saved without it pass the speed check.
    /// </summary>
    private sealed class LegacyCutterItem
    {
        public double DurationSeconds { get; set; }
        public double? TrimStartSeconds { get; set; }
        public double? TrimEndSeconds { get; set; }
        public int AudioTrackCount { get; set; }
        public int SubtitleTrackCount { get; set; }
        public int? SelectedAudioTrackIndex { get; set; }
        public double PlaybackSpeed { get; set; } = 1d;
        public List<LegacyCutterTrack> AudioTracks { get; set; } = new();
        public List<LegacyCutterTrack> SubtitleTracks { get; set; } = new();
        public List<LegacyCutterSegment> Segments { get; set; } = new();
        public WatermarkPlacement WatermarkPlacement { get; set; } = WatermarkPlacement.BottomRight;
        public double WatermarkX { get; set; } = 0.98;
        public double WatermarkY { get; set; } = 0.98;
        public double WatermarkScalePercent { get; set; } = 20d;
        public double WatermarkOpacityPercent { get; set; } = 85d;
    }

    /// <summary>
    /// One described track. Index places it in the list that ImportLegacyTracks rebuilds, and it
    /// must be unique and below the computed track count.
    /// </summary>
    private sealed class LegacyCutterTrack
    {
        public int Index { get; set; }
        public string? Language { get; set; }
        public string? Title { get; set; }
        public bool Default { get; set; }
        public bool Forced { get; set; }
        public bool Original { get; set; }
        public bool Commentary { get; set; }
        public bool HearingImpaired { get; set; }
    }

    /// <summary>
    /// Start and end are non-nullable, so a missing value binds as 0 seconds. A segment with both
    /// missing then fails Validate, because its end is not after its start.
    /// </summary>
    private sealed class LegacyCutterSegment
    {
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
