/*
 * Describes a scanned DVD-Video or Blu-ray source: its titles, scan options and progress. It also
 * turns a user's chosen title ids into conversion queue items. CreateQueueItems checks the ids
 * against the scan result, then copies each matching title's data, plus the scan's root path and
 * kind, into one queue item. Bad input is reported as a DiscSourceException carrying a
 * DiscSourceErrorCode and the scan root.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FreeVideoConverter.Models
{
    public sealed record DiscSourceScanResult(
        string RootPath,
        DiscSourceKind Kind,
        DiscSourceProtectionState ProtectionState,
        IReadOnlyList<DiscSourceTitle> Titles,
        IReadOnlyList<DiscSourceFilteredTitle> FilteredTitles,
        IReadOnlyList<string> Warnings,
        string UnencryptedOnlyNotice)
    {
        /// <summary>
        /// First throws InvalidOperationException when no title has IsMainFeature set; when several
        /// do, the earliest in Titles wins.
        /// </summary>
        public DiscSourceTitle MainFeature => Titles.First(title => title.IsMainFeature);
    }

    public sealed record DiscSourceProgress(
        double Percent,
        string Stage,
        string CurrentFile,
        int Completed,
        int Total);

    public sealed class DiscSourceScanOptions
    {
        /// <summary>
        /// Init-only properties keep these defaults unless an object initializer sets them, e.g. 10
        /// seconds here, angle 1 and 10000 playlists below.
        /// </summary>
        public TimeSpan MinimumTitleDuration { get; init; } = TimeSpan.FromSeconds(10);
        public bool IncludeShortTitles { get; init; }
        public bool IncludeDuplicateTitles { get; init; }
        public int PreferredAngle { get; init; } = 1;
        public int MaximumPlaylists { get; init; } = 10000;
    }

    public sealed record DiscSourceQueueItem(
        string SourceRoot,
        DiscSourceKind Kind,
        string TitleId,
        string DisplayName,
        TimeSpan Duration,
        IReadOnlyList<DiscSourceSegment> Segments,
        IReadOnlyList<DiscSourceChapter> Chapters,
        IReadOnlyList<DiscSourceTrack> Tracks);

    public static class DiscSourceSelection
    {
        public static IReadOnlyList<DiscSourceQueueItem> CreateQueueItems(
            DiscSourceScanResult scan,
            IEnumerable<string> selectedTitleIds)
        {
            ArgumentNullException.ThrowIfNull(scan);
            ArgumentNullException.ThrowIfNull(selectedTitleIds);

            // Blank or whitespace ids are dropped and duplicates removed case-sensitively, keeping
            // first-seen order, so ["t1", " ", "t1", "T1"] becomes ["t1", "T1"] and yields two
            // items.
            var ids = selectedTitleIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length == 0)
                throw new DiscSourceException(DiscSourceErrorCode.SelectionInvalid, "Select at least one disc title.", scan.RootPath);

            // ToDictionary throws ArgumentException if two titles in the scan share an Id.
            var titlesById = scan.Titles.ToDictionary(title => title.Id, StringComparer.Ordinal);
            var result = new List<DiscSourceQueueItem>(ids.Length);
            foreach (var id in ids)
            {
                // A single unknown id aborts the whole call, so callers never get a partial queue.
                if (!titlesById.TryGetValue(id, out var title))
                    throw new DiscSourceException(DiscSourceErrorCode.SelectionInvalid, $"Disc title '{id}' is not part of this scan result.", scan.RootPath);
                result.Add(new DiscSourceQueueItem(
                    scan.RootPath,
                    scan.Kind,
                    title.Id,
                    title.Name,
                    title.Duration,
                    title.Segments,
                    title.Chapters,
                    title.Tracks));
            }

            // Wrapped read-only so callers cannot add to or remove from the returned list.
            return new ReadOnlyCollection<DiscSourceQueueItem>(result);
        }
    }

    public enum DiscSourceKind { DvdVideo, BluRay }

    public enum DiscSourceProtectionState { NotDetected, Detected }

    public enum DiscSourceTrackKind { Video, Audio, Subtitle }

    public enum DiscSourceErrorCode
    {
        SourceNotFound,
        UnsupportedLayout,
        MixedLayouts,
        UnsafePath,
        MissingControlFile,
        InvalidControlFile,
        MissingMedia,
        NoTitles,
        ProtectedSource,
        SelectionInvalid
    }
}
