/*
 * Turns an unencrypted BDMV folder into a list of titles. ParseAsync checks index.bdmv for its
 * INDX signature, then reads each MPLS playlist in the PLAYLIST folder in name order and hands its
 * bytes to ParsePlaylist. ParsePlaylist walks the PlayItem list, reading each item's stream-number
 * table through ReadStreamNumberTable and resolving its clip to a file in STREAM, then builds
 * segments, tracks through MergeTracks and chapters through ReadChapterStarts. Times arrive as 45
 * kHz ticks and become TimeSpans in ClockTime. Playlists that fail, are empty or are too short are
 * recorded as filtered instead of stopping the scan, and FilterDuplicatePlaylists then drops
 * repeats unless the options keep them.
 */
using System.IO;
using System.Text;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Parses unencrypted Blu-ray MPLS playlists.</summary>
internal static class DiscSourceBluRayParser
{
    /// <summary>
    /// Upper bound handed to ReadBoundedAsync for index.bdmv and for each playlist, 16 MiB.
    /// </summary>
    private const int MaximumControlFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Ticks per second of MPLS timestamps; a value of 90000 becomes 2 seconds in ClockTime.
    /// </summary>
    private const double BluRayClock = 45000;

    /// <summary>
    /// Checks the folder layout, validates index.bdmv, then parses every playlist. Per-playlist
    /// failures become warnings and filtered entries, and the first such error is thrown only when
    /// no playlist yields a kept title. The three folder lookups run before any reading, so a
    /// missing file or folder fails early with its own error code.
    /// </summary>
    public static async Task<DiscSourceParserResult> ParseAsync(
        string bdmv,
        DiscSourceScanOptions options,
        DiscSourceProgressReporter progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(options);
        token.ThrowIfCancellationRequested();
        string indexPath = DiscSourceUtilities.FindFile(bdmv, "index.bdmv")
            ?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile, "index.bdmv is missing. Select a complete, unencrypted BDMV folder.", bdmv);
        string playlistDirectory = DiscSourceUtilities.FindDirectory(bdmv, "PLAYLIST")
            ?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile, "The BDMV PLAYLIST folder is missing.", bdmv);
        string streamDirectory = DiscSourceUtilities.FindDirectory(bdmv, "STREAM")
            ?? throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, "The BDMV STREAM folder is missing.", bdmv);

        // index.bdmv is only checked for a length of at least 8 and its four-byte signature; its
        // contents are otherwise unused here. DiscSourceException passes through unchanged, while
        // IO and data errors are wrapped as an invalid control file.
        try
        {
            byte[] index = await DiscSourceUtilities.ReadBoundedAsync(bdmv, indexPath, MaximumControlFileBytes, token).ConfigureAwait(false);
            if (index.Length < 8 || !index.AsSpan(0, 4).SequenceEqual("INDX"u8))
                throw new InvalidDataException("index.bdmv does not contain the INDX signature.");
        }
        catch (DiscSourceException) { throw; }
        catch (Exception exception) when (exception is IOException or InvalidDataException) { throw InvalidControl(indexPath, exception); }

        // Only top-level files with an .mpls extension, in any letter case, count. Sorting by file
        // name with an ordinal, case-insensitive comparer fixes the order of titles and warnings,
        // so of two identical playlists the first by name is the one kept.
        string[] playlistFiles = Directory.EnumerateFiles(playlistDirectory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => string.Equals(Path.GetExtension(path), ".mpls", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (playlistFiles.Length == 0)
            throw new DiscSourceException(DiscSourceErrorCode.NoTitles, "The Blu-ray PLAYLIST folder contains no MPLS playlists.", playlistDirectory);
        // The count limit is checked before any playlist is read, so an oversized folder costs no
        // parsing.
        if (playlistFiles.Length > options.MaximumPlaylists)
            throw new DiscSourceException(DiscSourceErrorCode.NoTitles, $"The Blu-ray folder contains {playlistFiles.Length} playlists, exceeding the configured safety limit of {options.MaximumPlaylists}.", playlistDirectory);

        var titles = new List<DiscSourceTitle>();
        var filtered = new List<DiscSourceFilteredTitle>();
        var warnings = new List<string>();
        // Holds the first per-playlist error so it can be rethrown if nothing usable is found;
        // later errors only add warnings.
        DiscSourceException? firstError = null;

        for (int fileIndex = 0; fileIndex < playlistFiles.Length; fileIndex++)
        {
            token.ThrowIfCancellationRequested();
            string playlistPath = playlistFiles[fileIndex];
            // Progress runs from 8 toward 84 percent across the playlists; with 4 files the third
            // (fileIndex 2) reports 8 + 76 * 2 / 4 = 46.
            progress.Report(8 + 76.0 * fileIndex / Math.Max(1, playlistFiles.Length), "Reading Blu-ray playlists", Path.GetFileName(playlistPath), fileIndex, playlistFiles.Length);
            try
            {
                byte[] data = await DiscSourceUtilities.ReadBoundedAsync(bdmv, playlistPath, MaximumControlFileBytes, token).ConfigureAwait(false);
                DiscSourceTitle title = ParsePlaylist(bdmv, streamDirectory, playlistPath, data);
                // Short titles stay out of titles but are recorded with their duration, so the
                // caller can show why they were skipped; IncludeShortTitles turns this filter off.
                if (!options.IncludeShortTitles && title.Duration < options.MinimumTitleDuration)
                    filtered.Add(new DiscSourceFilteredTitle(playlistPath, $"Menu/short playlist below {options.MinimumTitleDuration.TotalSeconds:0.###} seconds.", title.Duration));
                else
                    titles.Add(title);
            }
            catch (OperationCanceledException) { throw; }
            catch (EmptyPlaylistException)
            {
                // A playlist with zero PlayItems is treated as a menu entry, not an error, so it
                // neither sets firstError nor adds a warning.
                filtered.Add(new DiscSourceFilteredTitle(playlistPath, "Empty/menu Blu-ray playlist.", TimeSpan.Zero));
            }
            catch (DiscSourceException exception)
            {
                // Errors the parser raised itself, such as a missing clip, keep their own error
                // code and message.
                firstError ??= exception;
                warnings.Add($"{Path.GetFileName(playlistPath)} was skipped: {exception.Message}");
                filtered.Add(new DiscSourceFilteredTitle(playlistPath, exception.Message, TimeSpan.Zero));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or OverflowException or ArgumentOutOfRangeException)
            {
                // Format errors from span reads, checked arithmetic and range checks are wrapped
                // so they carry the playlist path and the invalid-control-file code.
                DiscSourceException converted = InvalidControl(playlistPath, exception);
                firstError ??= converted;
                warnings.Add($"{Path.GetFileName(playlistPath)} was skipped: {converted.Message}");
                filtered.Add(new DiscSourceFilteredTitle(playlistPath, converted.Message, TimeSpan.Zero));
            }
        }
        // If at least one title was kept, failures stay as warnings; if none was kept and nothing
        // failed, because every playlist was short or empty, an empty title list is returned
        // without an error.
        if (titles.Count == 0 && firstError is not null) throw firstError;
        return new DiscSourceParserResult(
            new System.Collections.ObjectModel.ReadOnlyCollection<DiscSourceTitle>(FilterDuplicatePlaylists(titles, filtered, options.IncludeDuplicateTitles)),
            new System.Collections.ObjectModel.ReadOnlyCollection<DiscSourceFilteredTitle>(filtered),
            new System.Collections.ObjectModel.ReadOnlyCollection<string>(warnings));
    }

    /// <summary>
    /// Parses one MPLS file: header, PlayItem list, then playlist marks. Times stay raw ticks until
    /// all items are read, segments are laid end to end so the title duration is the sum of item
    /// durations, and each clip must exist under STREAM and pass RequireSafeFile.
    /// </summary>
    private static DiscSourceTitle ParsePlaylist(string bdmv, string streamDirectory, string playlistPath, ReadOnlySpan<byte> data)
    {
        DiscSourceUtilities.Ensure(data, 0, 20);
        if (!data[..4].SequenceEqual("MPLS"u8)) throw new InvalidDataException("The file does not contain an MPLS signature.");
        // The header holds the byte offsets of the playlist section at 8 and the mark section at
        // 12; the checked casts turn values beyond int range into OverflowException, which
        // ParseAsync wraps as invalid control data.
        int playlistAddress = checked((int)DiscSourceUtilities.U32(data, 8));
        int playlistMarkAddress = checked((int)DiscSourceUtilities.U32(data, 12));
        // The playlist section must start after the 20-byte header and before the mark section,
        // and the mark section must start inside the file.
        if (playlistAddress < 20 || playlistMarkAddress <= playlistAddress || playlistMarkAddress >= data.Length)
            throw new InvalidDataException("MPLS section addresses are invalid.");
        DiscSourceUtilities.Ensure(data, playlistAddress, 10);
        int playlistLength = checked((int)DiscSourceUtilities.U32(data, playlistAddress));
        // The section length excludes its own 4-byte field; an address of 58 with length 200 ends
        // the section at 262. The section must also cover the 10 bytes that precede the first
        // PlayItem.
        int playlistEnd = checked(playlistAddress + 4 + playlistLength);
        if (playlistEnd > data.Length || playlistEnd < playlistAddress + 10)
        {
            throw new InvalidDataException($"MPLS playlist section has an invalid length (address={playlistAddress}, length={playlistLength}, file={data.Length}, mark={playlistMarkAddress}).");
        }
        ushort playItemCount = DiscSourceUtilities.U16(data, playlistAddress + 6);
        // An empty list throws the private EmptyPlaylistException so ParseAsync files it as a menu
        // playlist; counts above 10,000 are rejected as damaged.
        if (playItemCount == 0) throw new EmptyPlaylistException();
        if (playItemCount > 10_000) throw new InvalidDataException("MPLS contains an invalid PlayItem count.");

        // PlayItems begin 10 bytes into the section; each is a 2-byte length followed by that many
        // bytes, and cursor jumps to the item's end regardless of how many fields were read.
        int cursor = playlistAddress + 10;
        var items = new List<BluRayPlayItem>(playItemCount);
        for (int itemIndex = 0; itemIndex < playItemCount; itemIndex++)
        {
            DiscSourceUtilities.Ensure(data, cursor, 2);
            ushort itemLength = DiscSourceUtilities.U16(data, cursor);
            int itemStart = cursor + 2;
            int itemEnd = checked(itemStart + itemLength);
            // 34 bytes is the least this loop relies on, since the fixed fields reach offset 20
            // and the stream table starts at offset 32 or later; an item may not run past the
            // playlist section.
            if (itemLength < 34 || itemEnd > playlistEnd) throw new InvalidDataException("MPLS PlayItem has an invalid length.");
            string clipId = DiscSourceUtilities.Ascii(data, itemStart, 5);
            // The clip name must be exactly five ASCII letters or digits; it becomes the stream
            // file name below, so no separator characters can reach the file lookup.
            if (clipId.Length != 5 || clipId.Any(ch => !char.IsAsciiLetterOrDigit(ch))) throw new InvalidDataException("MPLS PlayItem contains an invalid clip identifier.");
            string codec = DiscSourceUtilities.Ascii(data, itemStart + 5, 4);
            ushort flags = DiscSourceUtilities.U16(data, itemStart + 9);
            // Bit 4 of the flags marks a multi-angle item and the low four bits hold the
            // connection condition used for the segment flag below.
            bool multiAngle = (flags & 0x0010) != 0;
            int connectionCondition = flags & 0x000F;
            uint inTime = DiscSourceUtilities.U32(data, itemStart + 12);
            uint outTime = DiscSourceUtilities.U32(data, itemStart + 16);
            // Times are raw 45 kHz ticks; a zero or reversed window is rejected, so every item
            // adds a positive duration.
            if (outTime <= inTime) throw new InvalidDataException("MPLS PlayItem OUT_time is not after IN_time.");
            int relativeAddress = itemStart + 32;
            int angleCount = 1;
            // Each extra angle adds a 10-byte entry after the 2-byte angle header; with 3 angles
            // the stream table moves from offset 32 to 32 + 2 + 2 * 10 = 54.
            if (multiAngle)
            {
                DiscSourceUtilities.Ensure(data, relativeAddress, 2);
                angleCount = data[relativeAddress];
                if (angleCount is < 1 or > 9) throw new InvalidDataException("MPLS multi-angle count is invalid.");
                relativeAddress = checked(relativeAddress + 2 + (angleCount - 1) * 10);
            }
            var tracks = ReadStreamNumberTable(data, relativeAddress, itemEnd);
            if (relativeAddress >= itemEnd) throw new InvalidDataException("MPLS PlayItem is missing its stream table.");
            // The .m2ts name is tried first, then .mts; the error text names .m2ts in both cases.
            string? streamPath = DiscSourceUtilities.FindFile(streamDirectory, clipId + ".m2ts")
                ?? DiscSourceUtilities.FindFile(streamDirectory, clipId + ".mts");
            if (streamPath is null)
                throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, $"Blu-ray playlist {Path.GetFileName(playlistPath)} references missing clip {clipId}.m2ts.", streamDirectory);
            // The clip path is passed through RequireSafeFile against the BDMV root, and a
            // zero-length clip counts as missing media, which ParseAsync records as a skipped
            // playlist.
            string safeStreamPath = DiscSourceUtilities.RequireSafeFile(bdmv, streamPath);
            long streamLength = new FileInfo(safeStreamPath).Length;
            if (streamLength <= 0) throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, $"Blu-ray clip {clipId} is empty.", safeStreamPath);
            items.Add(new BluRayPlayItem(itemIndex, clipId, codec, inTime, outTime, connectionCondition, angleCount, safeStreamPath, streamLength, tracks));
            cursor = itemEnd;
        }
        if (cursor > playlistEnd) throw new InvalidDataException("MPLS PlayItem list extends past the playlist section.");

        TimeSpan sourceDuration = TimeSpan.Zero;
        var segments = new List<DiscSourceSegment>(items.Count);
        foreach (BluRayPlayItem item in items)
        {
            // Each segment covers the whole clip file as one extent while its in and out points
            // carry the item's own window; the final flag is true for connection conditions 5 and
            // 6.
            TimeSpan itemDuration = ClockTime(item.OutTime - item.InTime);
            segments.Add(new DiscSourceSegment(item.Index, item.ClipId, new System.Collections.ObjectModel.ReadOnlyCollection<DiscSourceFileExtent>(new[] { new DiscSourceFileExtent(item.StreamPath, 0, item.FileLength) }), ClockTime(item.InTime), ClockTime(item.OutTime), itemDuration, null, null, item.ConnectionCondition is 5 or 6));
            sourceDuration += itemDuration;
        }
        List<DiscSourceTrack> tracksResult = MergeTracks(items);
        List<TimeSpan> starts = ReadChapterStarts(data, playlistMarkAddress, items, sourceDuration);
        var chapters = new List<DiscSourceChapter>(starts.Count);
        // Each chapter runs to the next start or, for the last one, to the title end. Empty spans
        // are skipped and numbers come from the count already kept, so they stay consecutive; if
        // none remain, one chapter spans the whole title.
        for (int index = 0; index < starts.Count; index++)
        {
            TimeSpan end = index + 1 < starts.Count ? starts[index + 1] : sourceDuration;
            if (end <= starts[index]) continue;
            chapters.Add(new DiscSourceChapter(chapters.Count + 1, $"Chapter {chapters.Count + 1}", starts[index], end));
        }
        if (chapters.Count == 0) chapters.Add(new DiscSourceChapter(1, "Chapter 1", TimeSpan.Zero, sourceDuration));

        // A playlist named 00800.mpls gets number 800; names that are not digits get 0. The id
        // lowercases the name so it does not depend on letter case.
        string baseName = Path.GetFileNameWithoutExtension(playlistPath);
        int number = int.TryParse(baseName, out int parsed) ? parsed : 0;
        return new DiscSourceTitle(
            "bluray:mpls:" + baseName.ToLowerInvariant(),
            number,
            "Blu-ray Playlist " + baseName,
            sourceDuration,
            new System.Collections.ObjectModel.ReadOnlyCollection<DiscSourceSegment>(segments),
            new System.Collections.ObjectModel.ReadOnlyCollection<DiscSourceChapter>(chapters),
            new System.Collections.ObjectModel.ReadOnlyCollection<DiscSourceTrack>(tracksResult),
            false,
            playlistPath,
            items.Max(item => item.AngleCount));
    }

    /// <summary>
    /// Reads one PlayItem's stream-number table: primary video, audio and subtitle counts sit at
    /// offsets 4 to 6 and entries start at offset 16. Each entry is a length-prefixed stream
    /// reference followed by a length-prefixed attribute block, and both must end inside the table.
    /// </summary>
    private static IReadOnlyList<RawBluRayTrack> ReadStreamNumberTable(ReadOnlySpan<byte> data, int table, int playItemEnd)
    {
        DiscSourceUtilities.Ensure(data, table, 16);
        ushort length = DiscSourceUtilities.U16(data, table);
        int end = checked(table + 2 + length);
        // The table length excludes its own 2-byte field; below 14 the counts and following bytes
        // up to the first entry could not fit.
        if (length < 14 || end > playItemEnd) throw new InvalidDataException("MPLS stream-number table has an invalid length.");
        byte primaryVideo = data[table + 4];
        byte primaryAudio = data[table + 5];
        byte subtitles = data[table + 6];
        byte[] counts = { primaryVideo, primaryAudio, subtitles };
        DiscSourceTrackKind[] kinds = { DiscSourceTrackKind.Video, DiscSourceTrackKind.Audio, DiscSourceTrackKind.Subtitle };
        int cursor = table + 16;
        var tracks = new List<RawBluRayTrack>(primaryVideo + primaryAudio + subtitles);
        for (int kindIndex = 0; kindIndex < counts.Length; kindIndex++)
        {
            for (int index = 0; index < counts[kindIndex]; index++)
            {
                DiscSourceUtilities.Ensure(data, cursor, 1);
                byte entryLength = data[cursor];
                int entry = cursor + 1;
                int next = checked(entry + entryLength);
                if (entryLength < 3 || next > end) throw new InvalidDataException("MPLS stream entry is truncated.");
                // Where the PID sits depends on the reference type byte: type 1 reads bytes 1 and
                // 2, so 0x10 0x11 gives 4113; types 2 and 4 read bytes 3 and 4, type 3 bytes 2 and
                // 3. Entries too short for their type, or of other types, leave the PID null.
                int? pid = data[entry] switch
                {
                    1 => data[entry + 1] * 256 + data[entry + 2],
                    2 or 4 when entryLength >= 5 => data[entry + 3] * 256 + data[entry + 4],
                    3 when entryLength >= 4 => data[entry + 2] * 256 + data[entry + 3],
                    _ => null
                };
                cursor = next;
                DiscSourceUtilities.Ensure(data, cursor, 1);
                byte attributesLength = data[cursor];
                int attributes = cursor + 1;
                int attributesEnd = checked(attributes + attributesLength);
                if (attributesLength < 1 || attributesEnd > end) throw new InvalidDataException("MPLS stream attributes are truncated.");
                byte codecCode = data[attributes];
                // The language sits at offset 2 of the attributes for audio and for subtitles with
                // codec code 0x92, and at offset 1 for other subtitles; video has none. It is read
                // only when the block holds all three bytes.
                int languageOffset = kinds[kindIndex] switch
                {
                    DiscSourceTrackKind.Audio => 2,
                    DiscSourceTrackKind.Subtitle => codecCode == 0x92 ? 2 : 1,
                    _ => -1
                };
                string? language = null;
                if (languageOffset >= 0 && attributesLength >= languageOffset + 3)
                    language = ThreeLetterLanguage(data.Slice(attributes + languageOffset, 3));
                int? channels = null;
                int? sampleRate = null;
                if (kinds[kindIndex] == DiscSourceTrackKind.Audio && attributesLength >= 2)
                {
                    // The high nibble of the second attribute byte selects the channel count and
                    // the low nibble the sample rate; 0x31 gives 2 channels at 48,000 Hz. Unlisted
                    // codes leave the value null.
                    channels = (data[attributes + 1] >> 4) switch
                    {
                        0x1 => 1,
                        0x3 => 2,
                        0x6 => 6,
                        0xC => 8,
                        _ => null
                    };
                    byte codedSampleRate = (byte)(data[attributes + 1] & 0x0F);
                    sampleRate = codedSampleRate switch
                    {
                        0x1 => 48_000,
                        0x4 => 96_000,
                        0x5 => 192_000,
                        _ => null
                    };
                }
                // index is the position within its kind inside this PlayItem, not a title-wide
                // track number.
                tracks.Add(new RawBluRayTrack(kinds[kindIndex], index, pid, DiscSourceUtilities.CodecName(codecCode), language, channels, sampleRate));
                cursor = attributesEnd;
            }
        }
        return new System.Collections.ObjectModel.ReadOnlyCollection<RawBluRayTrack>(tracks);
    }

    /// <summary>
    /// Collects tracks from all PlayItems, keeping the first of each kind, PID, codec and language
    /// combination, so a stream repeated in every item appears once. Ordinals then count per kind
    /// from 0 in first-seen order. Every video track and only the first audio track are marked
    /// default; the next flag is null for subtitles and false otherwise.
    /// </summary>
    private static List<DiscSourceTrack> MergeTracks(IReadOnlyList<BluRayPlayItem> items)
    {
        var raw = new List<RawBluRayTrack>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (BluRayPlayItem item in items)
            foreach (RawBluRayTrack track in item.Tracks)
            {
                string key = $"{track.Kind}:{track.Pid}:{track.Codec}:{track.Language}";
                if (keys.Add(key)) raw.Add(track);
            }
        var counters = new Dictionary<DiscSourceTrackKind, int>();
        bool defaultAudio = true;
        var tracks = new List<DiscSourceTrack>(raw.Count);
        foreach (RawBluRayTrack track in raw)
        {
            // TryGetValue leaves ordinal at 0 for a kind not seen yet.
            counters.TryGetValue(track.Kind, out int ordinal);
            counters[track.Kind] = ordinal + 1;
            bool isDefault = track.Kind == DiscSourceTrackKind.Video || (track.Kind == DiscSourceTrackKind.Audio && defaultAudio);
            if (track.Kind == DiscSourceTrackKind.Audio) defaultAudio = false;
            tracks.Add(new DiscSourceTrack(track.Kind, ordinal, track.Pid, track.Codec, track.Language, isDefault, track.Kind == DiscSourceTrackKind.Subtitle ? null : false, false, track.Channels, track.SampleRate));
        }
        return tracks;
    }

    /// <summary>
    /// Turns playlist marks into chapter start times on the title timeline, sorted, without
    /// duplicates, and always including zero.
    /// </summary>
    private static List<TimeSpan> ReadChapterStarts(
        ReadOnlySpan<byte> data,
        int markAddress,
        IReadOnlyList<BluRayPlayItem> items,
        TimeSpan duration)
    {
        DiscSourceUtilities.Ensure(data, markAddress, 6);
        int markLength = checked((int)DiscSourceUtilities.U32(data, markAddress));
        int markEnd = checked(markAddress + 4 + markLength);
        if (markEnd > data.Length || markLength < 2)
            throw new InvalidDataException("MPLS playlist-mark section has an invalid length.");
        ushort markCount = DiscSourceUtilities.U16(data, markAddress + 4);
        // Marks are 14-byte entries after the 4-byte length and 2-byte count; the checked
        // multiplication keeps the size passed to Ensure from overflowing.
        DiscSourceUtilities.Ensure(data, markAddress + 6, checked(markCount * 14));
        if (markAddress + 6 + markCount * 14 > markEnd)
            throw new InvalidDataException("MPLS playlist-mark entries extend beyond their section.");

        var offsets = new TimeSpan[items.Count];
        TimeSpan cumulative = TimeSpan.Zero;
        // offsets[i] is where item i starts on the title timeline; with items of 600 s and 300 s,
        // item 1 starts at 600 s.
        for (int index = 0; index < items.Count; index++)
        {
            offsets[index] = cumulative;
            cumulative += ClockTime(items[index].OutTime - items[index].InTime);
        }

        // Starts are stored as TimeSpan ticks so the set drops duplicate marks and returns them in
        // order.
        var starts = new SortedSet<long>();
        for (int markIndex = 0; markIndex < markCount; markIndex++)
        {
            int mark = markAddress + 6 + markIndex * 14;
            // Only marks whose second byte is 1 are used as chapter starts; the rest are skipped.
            if (data[mark + 1] != 1) continue;
            ushort playItemIndex = DiscSourceUtilities.U16(data, mark + 2);
            if (playItemIndex >= items.Count) continue;
            uint clockTicks = DiscSourceUtilities.U32(data, mark + 4);
            BluRayPlayItem item = items[playItemIndex];
            // Marks pointing at a missing item or outside their item's IN/OUT window are dropped.
            // In the example above, a mark at item 1's IN_time plus 45000 ticks becomes 600 + 1 =
            // 601 seconds.
            if (clockTicks < item.InTime || clockTicks >= item.OutTime) continue;
            TimeSpan start = offsets[playItemIndex] + ClockTime(clockTicks - item.InTime);
            if (start >= TimeSpan.Zero && start < duration) starts.Add(start.Ticks);
        }
        // Zero is added when no mark was kept or the earliest one is later, so the first chapter
        // always starts the title.
        if (starts.Count == 0 || starts.Min > 0) starts.Add(0);
        return starts.Select(TimeSpan.FromTicks).ToList();
    }

    /// <summary>
    /// Drops titles whose segment list matches an earlier title's by source id, in point and out
    /// point; each dropped title goes to filtered under its control file, or its id when there is
    /// none.
    /// </summary>
    private static List<DiscSourceTitle> FilterDuplicatePlaylists(
        IReadOnlyList<DiscSourceTitle> input,
        ICollection<DiscSourceFilteredTitle> filtered,
        bool includeDuplicates)
    {
        if (includeDuplicates) return input.ToList();
        var signatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<DiscSourceTitle>(input.Count);
        foreach (DiscSourceTitle title in input)
        {
            // Segment order is part of the signature, so the same clips in another order count as
            // a different title; the set compares signatures ignoring letter case.
            string signature = string.Join("|", title.Segments.Select(
                segment => $"{segment.SourceId}:{segment.InPoint.Ticks}:{segment.OutPoint.Ticks}"));
            if (signatures.Add(signature))
            {
                result.Add(title);
            }
            else
            {
                filtered.Add(new DiscSourceFilteredTitle(
                    title.ControlFile ?? title.Id,
                    "Duplicate Blu-ray playlist.",
                    title.Duration));
            }
        }
        return result;
    }

    /// <summary>
    /// Accepts only three ASCII letters; digits, spaces or other bytes give und before
    /// NormalizeLanguage is reached.
    /// </summary>
    private static string ThreeLetterLanguage(ReadOnlySpan<byte> value)
    {
        if (value.Length != 3) return "und";
        for (int index = 0; index < value.Length; index++)
        {
            if (!char.IsAsciiLetter((char)value[index]))
                return "und";
        }
        string text = Encoding.ASCII.GetString(value);
        return DiscSourceUtilities.NormalizeLanguage(text);
    }

    /// <summary>
    /// Divides in double precision, so 45000 ticks give exactly 1 second and odd tick counts keep
    /// their fraction.
    /// </summary>
    private static TimeSpan ClockTime(uint value) => TimeSpan.FromSeconds(value / BluRayClock);
    /// <summary>
    /// Keeps the cause as inner exception and appends its message to the user-facing text.
    /// </summary>
    private static DiscSourceException InvalidControl(string path, Exception exception)
        => new(DiscSourceErrorCode.InvalidControlFile, "Blu-ray playlist data is damaged or unsupported: " + exception.Message, path, exception);

    private sealed record RawBluRayTrack(DiscSourceTrackKind Kind, int Index, int? Pid, string Codec, string? Language, int? Channels, int? SampleRate);
    /// <summary>
    /// One parsed PlayItem with raw tick times, held until segments, tracks and chapters are built
    /// from the full list.
    /// </summary>
    private sealed record BluRayPlayItem(int Index, string ClipId, string CodecIdentifier, uint InTime, uint OutTime, int ConnectionCondition, int AngleCount, string StreamPath, long FileLength, IReadOnlyList<RawBluRayTrack> Tracks);
    /// <summary>
    /// Private marker type that lets ParseAsync tell empty playlists apart from damaged ones.
    /// </summary>
    private sealed class EmptyPlaylistException : Exception;
}
