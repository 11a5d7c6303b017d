/*
 * Turns a DVD-Video VIDEO_TS folder into scanned titles. ParseAsync checks and reads VIDEO_TS.IFO
 * and its title table, then handles each global title in turn. For each one it loads the title
 * set's IFO and VOB files, caching them per VTS number, and builds the title by following chapter
 * references into program chains and cells. It then maps each chosen cell's sector range onto byte
 * ranges of the VOB files. Per-title failures become warnings and filtered entries, short titles
 * are filtered by option, and titles with identical byte extents and duration are collapsed unless
 * duplicates are requested.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

internal static class DiscSourceDvdParser
{
    /// <summary>
    /// Byte cap passed to ReadBoundedAsync for both the manager IFO and every title-set IFO.
    /// </summary>
    private const int MaximumIfoBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Accepts names such as VTS_03_2.VOB, with a two-digit set number and one part digit from 1 to
    /// 9, so a part-0 file like VTS_03_0.VOB never matches.
    /// </summary>
    private static readonly Regex VobName = new("^VTS_(?<vts>\\d{2})_(?<part>[1-9])\\.VOB$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static async Task<DiscSourceParserResult> ParseAsync(string videoTs, DiscSourceScanOptions options, DiscSourceProgressReporter progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(options);
        token.ThrowIfCancellationRequested();
        string managerPath = DiscSourceUtilities.FindFile(videoTs, "VIDEO_TS.IFO")
                             ?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile, "VIDEO_TS.IFO is missing. Select a complete, unencrypted DVD-Video folder.", videoTs);
        byte[] manager;
        // A DiscSourceException from RequireMagic is rethrown unchanged, read failures become
        // InvalidControlFile errors, and any other exception type propagates as is.
        try
        {
            manager = await DiscSourceUtilities.ReadBoundedAsync(videoTs, managerPath, MaximumIfoBytes, token).ConfigureAwait(false);
            RequireMagic(manager, "DVDVIDEO-VMG", managerPath);
        }
        catch (DiscSourceException) { throw; }
        catch (Exception exception) when (exception is InvalidDataException or IOException) { throw InvalidControl(managerPath, exception); }
        IReadOnlyList<DvdGlobalTitle> globalTitles;
        // OverflowException comes from the checked offset arithmetic in ReadGlobalTitles, so it is
        // treated as damaged control data.
        try { globalTitles = ReadGlobalTitles(manager); }
        catch (Exception exception) when (exception is InvalidDataException or OverflowException) { throw InvalidControl(managerPath, exception); }
        if (globalTitles.Count == 0)
            throw new DiscSourceException(DiscSourceErrorCode.NoTitles, "The DVD title table contains no titles.", managerPath);

        // Several global titles can share one VTS, so each title set's IFO is read and its VOBs
        // enumerated only once per scan.
        Dictionary<int, DvdTitleSet> parsedVts = [];
        List<DiscSourceTitle> titles = [];
        List<DiscSourceFilteredTitle> filtered = [];
        List<string> warnings = [];
        // Only the first per-title error is kept; it is thrown later only when the scan ends with
        // nothing usable.
        DiscSourceException? firstFatalTitleError = null;
        for (int index = 0; index < globalTitles.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            DvdGlobalTitle global = globalTitles[index];
            // Progress runs from 8 toward 82 percent across the titles; with 4 titles, index 2
            // reports 8 + 74 * 2 / 4 = 45.
            progress.Report(8 + (74.0 * index / Math.Max(1, globalTitles.Count)), "Reading DVD title structure", $"VTS_{global.VtsNumber:D2}_0.IFO", index, globalTitles.Count);
            try
            {
                if (!parsedVts.TryGetValue(global.VtsNumber, out DvdTitleSet? titleSet))
                {
                    titleSet = await ReadTitleSetAsync(videoTs, global.VtsNumber, token).ConfigureAwait(false);
                    parsedVts.Add(global.VtsNumber, titleSet);
                }
                DiscSourceTitle title = MaterializeTitle(videoTs, global, titleSet, options);
                // A title shorter than the minimum is recorded as filtered with its duration
                // instead of being dropped silently.
                if (!options.IncludeShortTitles && title.Duration < options.MinimumTitleDuration)
                {
                    filtered.Add(new DiscSourceFilteredTitle(title.ControlFile ?? managerPath, $"Shorter than {options.MinimumTitleDuration.TotalSeconds:0.###} seconds.", title.Duration));
                    continue;
                }
                titles.Add(title);
            }
            catch (OperationCanceledException) { throw; }
            catch (DiscSourceException exception)
            {
                // A bad title does not abort the scan: it is logged as a warning and listed as
                // filtered with zero duration.
                firstFatalTitleError ??= exception;
                warnings.Add($"DVD title {global.GlobalNumber} was skipped: {exception.Message}");
                filtered.Add(new DiscSourceFilteredTitle(exception.SourcePath ?? managerPath, exception.Message, TimeSpan.Zero));
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or OverflowException)
            {
                // The error is attributed to the title set's IFO when that file exists, otherwise
                // to VIDEO_TS.IFO.
                var mapped = InvalidControl(DiscSourceUtilities.FindFile(videoTs, $"VTS_{global.VtsNumber:D2}_0.IFO") ?? managerPath, exception);
                firstFatalTitleError ??= mapped;
                warnings.Add($"DVD title {global.GlobalNumber} was skipped: {mapped.Message}");
                filtered.Add(new DiscSourceFilteredTitle(mapped.SourcePath ?? managerPath, mapped.Message, TimeSpan.Zero));
            }
        }
        // The first title error is thrown only when no title was kept; if every title was merely
        // too short and none failed, an empty title list is returned instead.
        if (titles.Count == 0 && firstFatalTitleError is not null) throw firstFatalTitleError;
        // FilterDuplicateTitles runs before the filtered list is wrapped, because it appends the
        // duplicates it removes to that list.
        return new DiscSourceParserResult(new ReadOnlyCollection<DiscSourceTitle>(FilterDuplicateTitles(titles, filtered, options.IncludeDuplicateTitles)), new ReadOnlyCollection<DiscSourceFilteredTitle>(filtered), new ReadOnlyCollection<string>(warnings));
    }

    /// <summary>
    /// Checks run in a fixed order: the VTS number range, the IFO's presence and magic, and then
    /// the presence of VOB files, all before any table is parsed. The part-of-title and
    /// program-chain tables are located by sector numbers at 0xC8 and 0xCC, multiplied by
    /// DvdSectorSize inside checked arithmetic. An out-of-range sector therefore raises
    /// OverflowException, which ParseAsync maps to an InvalidControlFile error.
    /// </summary>
    private static async Task<DvdTitleSet> ReadTitleSetAsync(string videoTs, int vtsNumber, CancellationToken token)
    {
        if (vtsNumber is < 1 or > 99) throw new InvalidDataException("DVD title table references an invalid VTS number.");
        string ifoPath = DiscSourceUtilities.FindFile(videoTs, $"VTS_{vtsNumber:D2}_0.IFO")
                         ?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile, $"VTS_{vtsNumber:D2}_0.IFO is missing.", videoTs);
        byte[] data = await DiscSourceUtilities.ReadBoundedAsync(videoTs, ifoPath, MaximumIfoBytes, token).ConfigureAwait(false);
        RequireMagic(data, "DVDVIDEO-VTS", ifoPath);
        IReadOnlyList<DvdVobPart> vobParts = ReadVobParts(videoTs, vtsNumber);
        if (vobParts.Count == 0)
            throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, $"No title-domain VOB files were found for VTS {vtsNumber:D2}.", videoTs);
        uint ptt = DiscSourceUtilities.U32(data, 0xC8), pgci = DiscSourceUtilities.U32(data, 0xCC);
        if (ptt == 0 || pgci == 0) throw new InvalidDataException("DVD VTS control tables are missing.");
        var titleParts = ReadPartOfTitleTable(data, checked((int)ptt * DiscSourceUtilities.DvdSectorSize));
        var chains = ReadProgramChains(data, checked((int)pgci * DiscSourceUtilities.DvdSectorSize));
        var tracks = ReadTitleSetTracks(data);
        return new DvdTitleSet(vtsNumber, ifoPath, titleParts, chains, tracks, vobParts);
    }

    /// <summary>
    /// The title table's sector number is read at 0xC4. The table has a count at its start, an end
    /// address at +4, and 12-byte entries from +8. Each entry holds the title type at byte 0, the
    /// angle count at 1, the chapter count at 2–3, the VTS number at 6 and the title's number
    /// within that VTS at 7.
    /// </summary>
    private static IReadOnlyList<DvdGlobalTitle> ReadGlobalTitles(ReadOnlySpan<byte> manager)
    {
        uint sector = DiscSourceUtilities.U32(manager, 0xC4);
        if (sector == 0) throw new InvalidDataException("DVD title search table is missing.");
        int table = checked((int)sector * DiscSourceUtilities.DvdSectorSize);
        DiscSourceUtilities.Ensure(manager, table, 8);
        ushort titleCount = DiscSourceUtilities.U16(manager, table);
        // Counts above 99 are rejected before the entry array is bounds-checked or allocated.
        if (titleCount > 99) throw new InvalidDataException("DVD title count exceeds the DVD-Video limit.");
        int tableEnd = checked(table + (int)DiscSourceUtilities.U32(manager, table + 4));
        if (tableEnd < table + 7 || tableEnd >= manager.Length) throw new InvalidDataException("DVD title search table has an invalid end address.");
        // The whole entry array is bounds-checked once, so the loop below can index the span
        // directly.
        DiscSourceUtilities.Ensure(manager, table + 8, checked(titleCount * 12));
        List<DvdGlobalTitle> result = new(titleCount);
        for (int index = 0; index < titleCount; index++)
        {
            // Entries are 12 bytes apart; the third entry (index 2) starts at table + 8 + 24.
            int entry = table + 8 + index * 12;
            // GlobalNumber is the 1-based position in the table, and an angle count of 0 is stored
            // as 1.
            var item = new DvdGlobalTitle(index + 1, manager[entry], Math.Max(1, (int)manager[entry + 1]), DiscSourceUtilities.U16(manager, entry + 2), manager[entry + 6], manager[entry + 7]);
            if (item.VtsNumber == 0 || item.VtsTitleNumber == 0) throw new InvalidDataException("DVD title table references title set zero.");
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Returns one list of (PGC, program) chapter references per VTS title, in table order. Offsets
    /// are relative to the table start and must lie between the end of the offset array and the
    /// table end, in non-decreasing order. Each entry runs up to the next offset, or to the table
    /// end for the last one. For example, with count 2, offsets table+16 and table+24, and end
    /// table+32, each title gets two 4-byte chapter references.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<DvdChapterRef>> ReadPartOfTitleTable(ReadOnlySpan<byte> data, int table)
    {
        DiscSourceUtilities.Ensure(data, table, 8);
        ushort count = DiscSourceUtilities.U16(data, table);
        if (count == 0 || count > 999) throw new InvalidDataException("DVD part-of-title table has an invalid title count.");
        // The stored end address points at the last byte of the table, so adding 1 gives an
        // exclusive end.
        int tableEnd = checked(table + (int)DiscSourceUtilities.U32(data, table + 4) + 1);
        if (tableEnd <= table + 8 || tableEnd > data.Length) throw new InvalidDataException("DVD part-of-title table has an invalid end address.");
        DiscSourceUtilities.Ensure(data, table + 8, checked(count * 4));
        int[] offsets = new int[count];
        for (int index = 0; index < count; index++)
        {
            offsets[index] = checked(table + (int)DiscSourceUtilities.U32(data, table + 8 + index * 4));
            if (offsets[index] < table + 8 + count * 4 || offsets[index] >= tableEnd) throw new InvalidDataException("DVD part-of-title entry offset is outside its table.");
            if (index > 0 && offsets[index] < offsets[index - 1]) throw new InvalidDataException("DVD part-of-title entry offsets are not ordered.");
        }
        List<IReadOnlyList<DvdChapterRef>> result = new(count);
        for (int index = 0; index < count; index++)
        {
            int end = index + 1 < count ? offsets[index + 1] : tableEnd;
            int byteLength = end - offsets[index];
            // Each chapter reference is 4 bytes, so an entry whose span is empty or not a multiple
            // of 4 is rejected.
            if (byteLength <= 0 || byteLength % 4 != 0) throw new InvalidDataException("DVD part-of-title entry length is invalid.");
            List<DvdChapterRef> refs = new(byteLength / 4);
            for (int offset = offsets[index]; offset < end; offset += 4)
            {
                ushort pgc = DiscSourceUtilities.U16(data, offset), program = DiscSourceUtilities.U16(data, offset + 2);
                if (pgc == 0 || program == 0) throw new InvalidDataException("DVD chapter references PGC or program zero.");
                refs.Add(new DvdChapterRef(pgc, program));
            }
            result.Add(new ReadOnlyCollection<DvdChapterRef>(refs));
        }
        return new ReadOnlyCollection<IReadOnlyList<DvdChapterRef>>(result);
    }

    /// <summary>
    /// Reads 8-byte search entries from table+8, each holding its PGC's offset at +4 relative to
    /// the table start. The result is keyed by the 1-based entry position, which is the PGC number
    /// that DvdChapterRef.ProgramChain refers to.
    /// </summary>
    private static IReadOnlyDictionary<int, DvdProgramChain> ReadProgramChains(ReadOnlySpan<byte> data, int table)
    {
        DiscSourceUtilities.Ensure(data, table, 8);
        ushort count = DiscSourceUtilities.U16(data, table);
        if (count == 0 || count > 999) throw new InvalidDataException("DVD program-chain table has an invalid PGC count.");
        int tableEnd = checked(table + (int)DiscSourceUtilities.U32(data, table + 4) + 1);
        if (tableEnd <= table + 8 || tableEnd > data.Length) throw new InvalidDataException("DVD program-chain table has an invalid end address.");
        DiscSourceUtilities.Ensure(data, table + 8, checked(count * 8));
        Dictionary<int, DvdProgramChain> result = [];
        for (int index = 0; index < count; index++)
        {
            int entry = table + 8 + index * 8;
            uint pgcOffset = DiscSourceUtilities.U32(data, entry + 4);
            int pgc = checked(table + (int)pgcOffset);
            // A PGC must start after the search entries and before the table's exclusive end.
            if (pgc < table + 8 + count * 8 || pgc >= tableEnd) throw new InvalidDataException("DVD PGC offset is outside its table.");
            result[index + 1] = ReadProgramChain(data, pgc, tableEnd);
        }
        return new ReadOnlyDictionary<int, DvdProgramChain>(result);
    }

    /// <summary>
    /// Reads one PGC at byte offset pgc, whose 0xEC-byte header is bounds-checked up front. The
    /// header gives the program count at +2, the cell count at +3 and the playback time at +4. The
    /// program-map and cell-table offsets at 0xE6 and 0xE8 are relative to the PGC start, and both
    /// child tables must end within tableEnd.
    /// </summary>
    private static DvdProgramChain ReadProgramChain(ReadOnlySpan<byte> data, int pgc, int tableEnd)
    {
        DiscSourceUtilities.Ensure(data, pgc, 0xEC);
        byte programs = data[pgc + 2], cells = data[pgc + 3];
        if (programs == 0 || cells == 0 || programs > cells) throw new InvalidDataException("DVD PGC contains invalid program/cell counts.");
        TimeSpan duration = DiscSourceUtilities.DvdTime(data.Slice(pgc + 4, 4));
        HashSet<int> audio = [];
        // Eight 2-byte audio entries start at 0x0C; a set high bit enables the entry, and its low
        // 3 bits give the stream number.
        for (int value = 0; value < 8; value++)
        {
            byte presentation = data[pgc + 0x0C + value * 2];
            if ((presentation & 0x80) != 0) audio.Add(presentation & 7);
        }
        HashSet<int> subpictures = [];
        // Thirty-two 4-byte subpicture entries start at 0x1C, using the high bit and the low 5
        // bits in the same way.
        for (int value = 0; value < 32; value++)
        {
            byte presentation = data[pgc + 0x1C + value * 4];
            if ((presentation & 0x80) != 0) subpictures.Add(presentation & 0x1F);
        }
        ushort programMapOffset = DiscSourceUtilities.U16(data, pgc + 0xE6);
        ushort cellPlaybackOffset = DiscSourceUtilities.U16(data, pgc + 0xE8);
        if (programMapOffset == 0 || cellPlaybackOffset == 0) throw new InvalidDataException("DVD PGC is missing its program map or cell playback table.");
        int programMap = checked(pgc + programMapOffset), cellTable = checked(pgc + cellPlaybackOffset);
        if (programMap + programs > tableEnd || cellTable + cells * 24 > tableEnd) throw new InvalidDataException("DVD PGC child table extends beyond the PGC table.");
        // The program map holds one byte per program, giving its 1-based first cell. With starts
        // [1,3,4] and 5 cells, MaterializeTitle takes cells 1–2 for program 1, cell 3 for program
        // 2 and cells 4–5 for program 3.
        int[] programStarts = new int[programs];
        for (int value = 0; value < programs; value++)
        {
            programStarts[value] = data[programMap + value];
            if (programStarts[value] < 1 || programStarts[value] > cells) throw new InvalidDataException("DVD program map references an invalid cell.");
            if (value > 0 && programStarts[value] < programStarts[value - 1]) throw new InvalidDataException("DVD program-map cells are not ordered.");
        }
        List<DvdCell> result = new(cells);
        for (int index = 0; index < cells; index++)
        {
            // Cell playback entries are 24 bytes, holding the category byte at +0, the time at +4,
            // the first sector at +8 and the last sector at +20.
            int offset = cellTable + index * 24;
            uint first = DiscSourceUtilities.U32(data, offset + 8), last = DiscSourceUtilities.U32(data, offset + 20);
            if (last < first) throw new InvalidDataException("DVD cell has a reversed sector range.");
            result.Add(new DvdCell(index + 1, data[offset], DiscSourceUtilities.DvdTime(data.Slice(offset + 4, 4)), first, last));
        }
        return new DvdProgramChain(duration, programStarts, new ReadOnlyCollection<DvdCell>(result), audio, subpictures);
    }

    /// <summary>
    /// The list always starts with one video track. Audio attributes follow the count at 0x202,
    /// capped at 8, as 8-byte entries from 0x204. Subpicture attributes follow the count at 0x254,
    /// capped at 32, as 6-byte entries from 0x256.
    /// </summary>
    private static IReadOnlyList<DiscSourceTrack> ReadTitleSetTracks(ReadOnlySpan<byte> data)
    {
        DiscSourceUtilities.Ensure(data, 0x200, 0x100);
        List<DiscSourceTrack> result = [new DiscSourceTrack(DiscSourceTrackKind.Video, 0, null, "mpeg2video", null, true, false, false, null, null)];
        int audioCount = Math.Min(8, (int)DiscSourceUtilities.U16(data, 0x202));
        for (int index = 0; index < audioCount; index++)
        {
            int offset = 0x204 + index * 8;
            // The header check covers bytes up to 0x2FF, but later subpicture entries run past it
            // (entry 31 starts at 0x310), so each entry is bounds-checked again.
            DiscSourceUtilities.Ensure(data, offset, 8);
            // The codec comes from the top 3 bits of the first attribute byte; any value not
            // listed maps to "dvd-audio".
            string codec = (data[offset] >> 5 & 0x07) switch { 0 => "ac3", 2 => "mp1", 3 => "mp2", 4 => "pcm-dvd", 6 => "dts", _ => "dvd-audio" };
            string? language = TwoLetterLanguage(data[offset + 2], data[offset + 3]);
            // The stream id is the codec's base plus the track index, so the second AC-3 track
            // gets 0x81 and a first DTS track gets 0x88.
            int streamIdBase = codec switch { "dts" => 0x88, "pcm-dvd" => 0xA0, "mp1" or "mp2" => 0xC0, _ => 0x80 };
            // Only the first audio track is marked default, and the channel count is the low 3
            // bits of byte 1 plus one.
            result.Add(new DiscSourceTrack(DiscSourceTrackKind.Audio, index, streamIdBase + index, codec, language, index == 0, false, false, (data[offset + 1] & 7) + 1, null));
        }
        int subtitleCount = Math.Min(32, (int)DiscSourceUtilities.U16(data, 0x254));
        for (int index = 0; index < subtitleCount; index++)
        {
            int offset = 0x256 + index * 6;
            DiscSourceUtilities.Ensure(data, offset, 6);
            string? language = TwoLetterLanguage(data[offset + 2], data[offset + 3]);
            // Subtitle stream ids are 0x20 plus the index, and the second flag argument is true
            // only when byte 5 equals 9.
            result.Add(new DiscSourceTrack(DiscSourceTrackKind.Subtitle, index, 0x20 + index, "dvd_subtitle", language, false, data[offset + 5] == 9, false, null, null));
        }
        return new ReadOnlyCollection<DiscSourceTrack>(result);
    }

    /// <summary>
    /// Walks the title's chapter references in order. Each reference's program covers the cells
    /// from its own start up to the next program's start, or to the end of the PGC. Cells pass
    /// through angle selection, and each new (PGC, cell) pair becomes a segment that advances the
    /// running position by the cell's duration. For example, references (1,1) and (1,2) with starts
    /// [1,3] and four 10-second cells yield chapter 1 from 0 to 20 s and chapter 2 from 20 to 40 s.
    /// </summary>
    private static DiscSourceTitle MaterializeTitle(string videoTs, DvdGlobalTitle global, DvdTitleSet titleSet, DiscSourceScanOptions options)
    {
        int titleIndex = global.VtsTitleNumber - 1;
        if (titleIndex < 0 || titleIndex >= titleSet.TitleParts.Count)
            throw new InvalidDataException("DVD global title references a VTS title that does not exist.");
        var refs = titleSet.TitleParts[titleIndex];
        if (refs.Count == 0) throw new InvalidDataException("DVD title contains no chapter/program references.");
        List<DiscSourceSegment> segments = [];
        List<DiscSourceChapter> chapters = [];
        // References that share cells would otherwise repeat media and time, so each (PGC, cell)
        // pair is emitted once.
        HashSet<(int ProgramChain, int Cell)> emittedCells = [];
        HashSet<int> activeAudio = [];
        HashSet<int> activeSubtitle = [];
        TimeSpan position = TimeSpan.Zero;
        foreach (DvdChapterRef item in refs)
        {
            if (!titleSet.ProgramChains.TryGetValue(item.ProgramChain, out DvdProgramChain? pgc))
                throw new InvalidDataException("DVD chapter references a PGC that does not exist.");
            if (item.Program > pgc.ProgramStarts.Count || item.Program < 1)
                throw new InvalidDataException("DVD chapter references a program that does not exist.");
            // Streams enabled by any referenced PGC are gathered here to filter the title set's
            // tracks afterwards.
            activeAudio.UnionWith(pgc.AudioStreams);
            activeSubtitle.UnionWith(pgc.SubtitleStreams);
            TimeSpan chapterStart = position;
            int firstCell = pgc.ProgramStarts[item.Program - 1];
            int afterLastCell = item.Program < pgc.ProgramStarts.Count ? pgc.ProgramStarts[item.Program] : pgc.Cells.Count + 1;
            foreach (DvdCell cell in SelectAngleCells(pgc.Cells.Where(cell => cell.Number >= firstCell && cell.Number < afterLastCell).ToArray(), options.PreferredAngle))
            {
                if (!emittedCells.Add((item.ProgramChain, cell.Number))) continue;
                IReadOnlyList<DiscSourceFileExtent> extents = MapCellToVobs(videoTs, titleSet.VobParts, cell);
                segments.Add(new DiscSourceSegment(segments.Count, $"VTS_{global.VtsNumber:D2}:PGC{item.ProgramChain}:CELL{cell.Number}", extents, TimeSpan.Zero, cell.Duration, cell.Duration, cell.FirstSector, cell.LastSector, (cell.Category & 8) != 0, Math.Clamp(options.PreferredAngle, 1, Math.Max(1, global.AngleCount))));
                position += cell.Duration;
            }
            // A chapter is added only if it contributed time, so a reference whose cells were all
            // already emitted produces no chapter.
            if (position > chapterStart)
                chapters.Add(new DiscSourceChapter(chapters.Count + 1, $"Chapter {chapters.Count + 1}", chapterStart, position));
        }
        if (segments.Count == 0 || position <= TimeSpan.Zero)
            throw new InvalidDataException("DVD title produced no playable cells.");
        // The video track is always kept; an empty active set for audio or subtitles keeps every
        // track of that kind.
        DiscSourceTrack[] tracks = titleSet.Tracks.Where(track => track.Kind == DiscSourceTrackKind.Video || (track.Kind == DiscSourceTrackKind.Audio && (activeAudio.Count == 0 || activeAudio.Contains(track.LogicalIndex))) || (track.Kind == DiscSourceTrackKind.Subtitle && (activeSubtitle.Count == 0 || activeSubtitle.Contains(track.LogicalIndex)))).ToArray();
        string titleName = $"DVD Title {global.GlobalNumber}";
        // The name shows a mismatch between built and declared chapters, for example "DVD Title 3
        // (11/12 chapters)".
        if (global.ChapterCount > 0 && chapters.Count != global.ChapterCount)
            titleName += $" ({chapters.Count}/{global.ChapterCount} chapters)";
        // The id has the form "dvd:vts01:tt02:global03", and the angle count is at least 1.
        return new DiscSourceTitle($"dvd:vts{global.VtsNumber:D2}:tt{global.VtsTitleNumber:D2}:global{global.GlobalNumber:D2}", global.GlobalNumber, titleName, position, new ReadOnlyCollection<DiscSourceSegment>(segments), new ReadOnlyCollection<DiscSourceChapter>(chapters), new ReadOnlyCollection<DiscSourceTrack>(tracks), false, titleSet.IfoPath, Math.Max(1, global.AngleCount));
    }

    /// <summary>
    /// Cells whose category bits 4–5 equal 1 belong to an angle block. A block runs through
    /// consecutive such cells and ends after a cell whose bits 6–7 equal 3, or before a cell
    /// outside the block. One cell per block is kept, chosen by the preferred angle clamped to the
    /// block size. For example, with normal, A1, A2, A3 (end), normal and preferred angle 2, the
    /// result is normal, A2, normal; a preferred angle of 5 picks A3.
    /// </summary>
    private static IReadOnlyList<DvdCell> SelectAngleCells(IReadOnlyList<DvdCell> cells, int preferredAngle)
    {
        List<DvdCell> result = [];
        for (int index = 0; index < cells.Count;)
        {
            DvdCell cell = cells[index];
            if (((cell.Category >> 4) & 0x03) != 1) { result.Add(cell); index++; continue; }
            List<DvdCell> angle = [];
            while (index < cells.Count && ((cells[index].Category >> 4) & 0x03) == 1)
            {
                angle.Add(cells[index]);
                int block = (cells[index].Category >> 6) & 0x03;
                index++;
                if (block == 3) break;
            }
            if (angle.Count > 0) result.Add(angle[Math.Clamp(preferredAngle, 1, angle.Count) - 1]);
        }
        return result;
    }

    /// <summary>
    /// The VOB parts share one sector space, laid out by ReadVobParts. For each part the cell
    /// overlaps, the overlap becomes a file-relative byte offset and length, trimmed to the real
    /// file size because a file's last sector may be partial. For example, with part 2 starting at
    /// sector 1000, cell sectors 990–1010 give a 10-sector extent in part 1 and an 11-sector extent
    /// at offset 0 in part 2.
    /// </summary>
    private static IReadOnlyList<DiscSourceFileExtent> MapCellToVobs(string root, IReadOnlyList<DvdVobPart> parts, DvdCell cell)
    {
        List<DiscSourceFileExtent> result = [];
        foreach (DvdVobPart part in parts)
        {
            if (cell.LastSector < part.StartSector || cell.FirstSector > part.LastSector) continue;
            uint readStart = Math.Max(cell.FirstSector, part.StartSector), readEnd = Math.Min(cell.LastSector, part.LastSector);
            long offset = checked((long)(readStart - part.StartSector) * DiscSourceUtilities.DvdSectorSize);
            long length = checked((long)(readEnd - readStart + 1) * DiscSourceUtilities.DvdSectorSize);
            long available = part.ByteLength - offset;
            if (available <= 0) continue;
            result.Add(new DiscSourceFileExtent(DiscSourceUtilities.RequireSafeFile(root, part.Path), offset, Math.Min(length, available)));
        }
        long declaredBytes = checked(cell.LastSector - cell.FirstSector + 1L) * DiscSourceUtilities.DvdSectorSize;
        long mappedBytes = result.Sum(extent => extent.ByteLength);
        // Mapped bytes may fall short of the declared range by less than one sector, which allows
        // for a partial final sector; a larger gap or no extent at all is treated as missing
        // media.
        if (result.Count == 0 || mappedBytes < declaredBytes - (DiscSourceUtilities.DvdSectorSize - 1))
            throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, "A DVD cell sector range extends beyond the available title-domain VOB files.", root);
        return new ReadOnlyCollection<DiscSourceFileExtent>(result);
    }

    /// <summary>
    /// Lists top-level files of the matching VTS, sorts them by part number and skips empty ones.
    /// Each kept file starts where the previous one ended, and its sector count is rounded up. For
    /// example, a first part of 3 sectors plus 1 byte takes 4 sectors, so the next part starts at
    /// sector 4 even if part numbers are skipped.
    /// </summary>
    private static IReadOnlyList<DvdVobPart> ReadVobParts(string videoTs, int vtsNumber)
    {
        List<(int Part, string Path)> discovered = [];
        foreach (string file in Directory.EnumerateFiles(videoTs, "*", SearchOption.TopDirectoryOnly))
        {
            Match name = VobName.Match(Path.GetFileName(file));
            if (name.Success && int.TryParse(name.Groups["vts"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int discVts)
                && discVts == vtsNumber && int.TryParse(name.Groups["part"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int part))
                discovered.Add((part, file));
        }
        discovered.Sort((left, right) => left.Part.CompareTo(right.Part));
        List<DvdVobPart> result = new(discovered.Count);
        uint start = 0;
        foreach (var (number, file) in discovered)
        {
            string safe = DiscSourceUtilities.RequireSafeFile(videoTs, file);
            long length = new FileInfo(safe).Length;
            if (length <= 0) continue;
            uint sectors = checked((uint)((length + DiscSourceUtilities.DvdSectorSize - 1) / DiscSourceUtilities.DvdSectorSize));
            result.Add(new DvdVobPart(number, safe, start, sectors, length));
            start = checked(start + sectors);
        }
        return new ReadOnlyCollection<DvdVobPart>(result);
    }

    /// <summary>
    /// The key joins the file name, offset and length of every extent in segment order, plus the
    /// duration in ticks, and is compared case-insensitively. The first title with a key is kept,
    /// and later ones are listed as filtered duplicates.
    /// </summary>
    private static List<DiscSourceTitle> FilterDuplicateTitles(IReadOnlyList<DiscSourceTitle> input, ICollection<DiscSourceFilteredTitle> filtered, bool includeDuplicates)
    {
        if (includeDuplicates) return input.ToList();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<DiscSourceTitle> result = new(input.Count);
        foreach (DiscSourceTitle title in input)
        {
            string key = string.Join("|", title.Segments.SelectMany(segment => segment.Extents).Select(extent => $"{Path.GetFileName(extent.FilePath)}:{extent.ByteOffset}:{extent.ByteLength}"))
                         + $"@{title.Duration.Ticks}";
            if (seen.Add(key)) result.Add(title);
            else filtered.Add(new DiscSourceFilteredTitle(title.ControlFile ?? title.Id, "Duplicate DVD title chain.", title.Duration));
        }
        return result;
    }

    /// <summary>
    /// Returns "und" unless both bytes are ASCII letters; otherwise the code is passed to
    /// NormalizeLanguage.
    /// </summary>
    private static string? TwoLetterLanguage(byte first, byte second) => char.IsAsciiLetter((char)first) && char.IsAsciiLetter((char)second)
        ? DiscSourceUtilities.NormalizeLanguage(Encoding.ASCII.GetString([first, second])) : "und";

    /// <summary>
    /// Compares the leading bytes with the ASCII identifier, and data shorter than the identifier
    /// fails.
    /// </summary>
    private static void RequireMagic(ReadOnlySpan<byte> data, string expected, string path)
    {
        if (data.Length < expected.Length || !data[..expected.Length].SequenceEqual(Encoding.ASCII.GetBytes(expected)))
            throw new DiscSourceException(DiscSourceErrorCode.InvalidControlFile, $"{Path.GetFileName(path)} is not a valid DVD-Video control file.", path);
    }

    /// <summary>
    /// Keeps the original exception as the inner exception and appends its message to the
    /// user-facing text.
    /// </summary>
    private static DiscSourceException InvalidControl(string path, Exception exception) => new(DiscSourceErrorCode.InvalidControlFile, "DVD control data is damaged or unsupported: " + exception.Message, path, exception);

    private sealed record DvdGlobalTitle(int GlobalNumber, byte TitleType, int AngleCount, ushort ChapterCount, int VtsNumber, int VtsTitleNumber);
    private sealed record DvdChapterRef(int ProgramChain, int Program);
    private sealed record DvdCell(int Number, byte Category, TimeSpan Duration, uint FirstSector, uint LastSector);
    private sealed record DvdProgramChain(TimeSpan Duration, IReadOnlyList<int> ProgramStarts, IReadOnlyList<DvdCell> Cells, IReadOnlySet<int> AudioStreams, IReadOnlySet<int> SubtitleStreams);
    /// <summary>
    /// LastSector is inclusive: a part starting at sector 4 with 3 sectors ends at sector 6.
    /// </summary>
    private sealed record DvdVobPart(int Number, string Path, uint StartSector, uint SectorCount, long ByteLength) { public uint LastSector => checked(StartSector + SectorCount - 1); }
    private sealed record DvdTitleSet(int Number, string IfoPath, IReadOnlyList<IReadOnlyList<DvdChapterRef>> TitleParts, IReadOnlyDictionary<int, DvdProgramChain> ProgramChains, IReadOnlyList<DiscSourceTrack> Tracks, IReadOnlyList<DvdVobPart> VobParts);
}
