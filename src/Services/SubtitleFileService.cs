/*
 * Reads and writes subtitle files in SubRip and Advanced SubStation Alpha (ASS) text, converting
 * between them and the SubtitleDocument model. LoadAsync reads the whole file, up to 32 MB. It
 * picks the format from the extension or the content, parses it and validates the result.
 * SaveAsync validates, serializes through Serialize, and writes the bytes to a hidden partial file
 * beside the target. Only after that write is flushed does it rename the file onto the target. ASS
 * parsing keeps the last Style line as the document's one style, and ASS output writes a single
 * "Default" style that every cue uses.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed partial class SubtitleFileService
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes, compared with the file length before any byte is read.
    /// </summary>
    private const long MaximumSubtitleBytes = 32L * 1024 * 1024;
    /// <summary>
    /// No BOM is written, and throwOnInvalidBytes makes GetBytes throw on text it cannot encode,
    /// such as an unpaired surrogate, instead of writing a replacement character.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public async Task<SubtitleDocument> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists) throw new FileNotFoundException("The subtitle file does not exist.", fullPath);
        // Files that are too large are rejected from their metadata, so they are never loaded into
        // memory.
        if (info.Length > MaximumSubtitleBytes) throw new InvalidDataException("The subtitle file is larger than 32 MB.");

        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // UTF-8 is the default, but a UTF-16 or UTF-32 byte order mark switches the decoder;
        // invalid UTF-8 bytes become replacement characters rather than failing.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(cancellationToken);
        var format = DetectFormat(fullPath, text);
        var document = format == SubtitleFileFormat.AdvancedSubStationAlpha ? ParseAss(text) : ParseSrt(text);
        // ParseAss and ParseSrt already set Format, and this assignment keeps the detected value
        // on the result.
        document.Format = format;
        document.SourcePath = fullPath;
        // A file that parses but breaks the model's rules throws here, after parsing and before
        // the caller gets the document.
        SubtitleFileServiceValidation.Validate(document);
        return document;
    }

    public async Task SaveAsync(SubtitleDocument document, string path, SubtitleFileFormat format, bool overwrite, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Validation runs before any folder is created or file is touched.
        SubtitleFileServiceValidation.Validate(document);
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("The subtitle output folder is invalid.");
        Directory.CreateDirectory(directory);
        // The move at the end is given the same overwrite flag, so a file that appears after this
        // check still makes the move throw when overwrite is false.
        if (!overwrite && File.Exists(fullPath)) throw new IOException("A subtitle file with the same name already exists.");

        var extension = Path.GetExtension(fullPath);
        // For "C:\out\movie.srt" this gives "C:\out\.movie.<32 hex digits>.partial.srt". The file
        // stays in the target folder, so the final move is a rename on the same volume.
        var partial = Path.Combine(directory, $".{Path.GetFileNameWithoutExtension(fullPath)}.{Guid.NewGuid():N}.partial{extension}");
        try
        {
            var text = Serialize(document, format);
            // CreateNew fails rather than reuse an existing file, and WriteThrough asks the OS to
            // push the data to disk, not just to its cache.
            await using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                var bytes = Utf8NoBom.GetBytes(text);
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // The check runs after the stream is closed, so a cancellation that arrives during the
            // flush still stops the target from being replaced.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, fullPath, overwrite);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before the exception
            // is rethrown.
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>
    /// Serialize is also called on its own to check that a document can be written without touching
    /// disk; any format other than ASS produces SubRip.
    /// </summary>
    public string Serialize(SubtitleDocument document, SubtitleFileFormat format)
    {
        SubtitleFileServiceValidation.Validate(document);
        return format == SubtitleFileFormat.AdvancedSubStationAlpha ? SerializeAss(document) : SerializeSrt(document);
    }

    private static SubtitleFileFormat DetectFormat(string path, string text)
    {
        var extension = Path.GetExtension(path);
        // An .ass or .ssa extension always wins, in any letter case.
        if (extension.Equals(".ass", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ssa", StringComparison.OrdinalIgnoreCase)) return SubtitleFileFormat.AdvancedSubStationAlpha;
        // Otherwise the content must contain both "[Events]" and "Dialogue:" anywhere, in any
        // case, so a .txt file holding ASS text is read as ASS.
        return text.Contains("[Events]", StringComparison.OrdinalIgnoreCase) && text.Contains("Dialogue:", StringComparison.OrdinalIgnoreCase) ? SubtitleFileFormat.AdvancedSubStationAlpha : SubtitleFileFormat.SubRip;
    }

    private static SubtitleDocument ParseSrt(string input)
    {
        var document = new SubtitleDocument { Format = SubtitleFileFormat.SubRip };
        var normalized = NormalizeLines(input).Trim();
        // Empty or whitespace-only input yields zero cues, and Validate decides whether that is
        // allowed.
        if (normalized.Length == 0) return document;
        // The regex treats a line holding only spaces or tabs as blank, so it splits cues just
        // like an empty line.
        foreach (var block in BlankLineRegex().Split(normalized))
        {
            var lines = block.Split('\n');
            // The first line containing "-->" is the timing line. Lines above it, such as the cue
            // number, are ignored.
            var timingIndex = Array.FindIndex(lines, line => line.Contains("-->", StringComparison.Ordinal));
            if (timingIndex < 0) throw new InvalidDataException("A SubRip cue is missing its time range.");
            var parts = lines[timingIndex].Split("-->", StringSplitOptions.TrimEntries);
            // Text after the end time is dropped, so "00:00:01,000 --> 00:00:03,500 X1:10" ends at
            // 3.5 s. A second "-->" makes three parts, and that throws.
            if (parts.Length != 2 || !TryParseSrtTime(parts[0], out var start) || !TryParseSrtTime(parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty, out var end))
                throw new InvalidDataException("A SubRip cue contains an invalid time range.");
            // All lines after the timing line become the text, joined with the platform newline,
            // and the text may be empty.
            var text = string.Join(Environment.NewLine, lines.Skip(timingIndex + 1));
            document.Cues.Add(new SubtitleCue { Start = start, End = end, Text = text });
        }
        return document;
    }

    private static SubtitleDocument ParseAss(string input)
    {
        var document = new SubtitleDocument { Format = SubtitleFileFormat.AdvancedSubStationAlpha };
        string? section = null;
        string[] styleFormat = [];
        string[] eventFormat = [];
        foreach (var originalLine in NormalizeLines(input).Split('\n'))
        {
            var line = originalLine.TrimEnd();
            // A bracketed line switches the current section. Lines outside "[V4+ Styles]" and
            // "[Events]" are skipped.
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line; continue; }
            if (section?.Equals("[V4+ Styles]", StringComparison.OrdinalIgnoreCase) == true)
            {
                if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase)) styleFormat = Csv(line[7..]);
                else if (line.StartsWith("Style:", StringComparison.OrdinalIgnoreCase) && styleFormat.Length > 0)
                    document.Style = ParseAssStyle(styleFormat, SplitCsvWithLimit(line[6..], styleFormat.Length));
                continue;
            }
            if (section?.Equals("[Events]", StringComparison.OrdinalIgnoreCase) != true) continue;
            if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase)) eventFormat = Csv(line[7..]);
            else if (line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
            {
                // Without a Format line, the standard ten-column event order is assumed.
                if (eventFormat.Length == 0) eventFormat = ["Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text"];
                // The split stops at the column count, so commas stay inside the last column. With
                // ten columns, "0,0:00:01.00,0:00:02.00,Default,,0,0,0,,Hello, world" gives the
                // Text "Hello, world".
                var values = SplitCsvWithLimit(line[9..], eventFormat.Length);
                var startValue = Value(eventFormat, values, "Start");
                var endValue = Value(eventFormat, values, "End");
                if (!TryParseAssTime(startValue, out var start) || !TryParseAssTime(endValue, out var end))
                    throw new InvalidDataException("An ASS dialogue contains an invalid time range.");
                document.Cues.Add(new SubtitleCue
                {
                    Start = start,
                    End = end,
                    StyleName = Value(eventFormat, values, "Style", "Default"),
                    Text = UnescapeAssText(Value(eventFormat, values, "Text"))
                });
            }
        }
        return document;
    }

    /// <summary>
    /// Missing or unparseable fields fall back to Arial, 42, white, black, outline 2, shadow 1,
    /// bottom-center and margins of 24/28. Bold and Italic are true for any nonzero value,
    /// including ASS's -1. Negative margins clamp to 0, and MarginR is not read.
    /// </summary>
    private static SubtitleStyle ParseAssStyle(string[] format, string[] values) => new SubtitleStyle
    {
        FontFamily = Value(format, values, "Fontname", "Arial"),
        FontSize = ParseDouble(Value(format, values, "Fontsize"), 42),
        PrimaryColor = FromAssColor(Value(format, values, "PrimaryColour"), "#FFFFFF"),
        OutlineColor = FromAssColor(Value(format, values, "OutlineColour"), "#000000"),
        OutlineWidth = ParseDouble(Value(format, values, "Outline"), 2),
        ShadowDepth = ParseDouble(Value(format, values, "Shadow"), 1),
        Bold = ParseInt(Value(format, values, "Bold")) != 0,
        Italic = ParseInt(Value(format, values, "Italic")) != 0,
        Position = FromAssAlignment(ParseInt(Value(format, values, "Alignment", "2"))),
        MarginHorizontal = Math.Max(0, ParseInt(Value(format, values, "MarginL", "24"))),
        MarginVertical = Math.Max(0, ParseInt(Value(format, values, "MarginV", "28")))
    }.Normalize();

    private static string SerializeSrt(SubtitleDocument document)
    {
        var builder = new StringBuilder();
        // Cues are written in order of Start, then End, and numbered from 1 in that order, not by
        // their list order.
        var ordered = document.Cues.OrderBy(cue => cue.Start).ThenBy(cue => cue.End).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var cue = ordered[index];
            builder.Append(index + 1).AppendLine();
            builder.Append(FormatSrtTime(cue.Start)).Append(" --> ").Append(FormatSrtTime(cue.End)).AppendLine();
            builder.AppendLine(NormalizeLines(cue.Text));
            // The empty line after each cue is the separator that ParseSrt splits on.
            builder.AppendLine();
        }
        return builder.ToString();
    }

    private static string SerializeAss(SubtitleDocument document)
    {
        // The canvas is fixed at 1920×1080 and only the normalized style is written.
        var style = document.Style.Normalize();
        var builder = new StringBuilder();
        builder.AppendLine("[Script Info]");
        builder.AppendLine("ScriptType: v4.00+");
        builder.AppendLine("PlayResX: 1920");
        builder.AppendLine("PlayResY: 1080");
        builder.AppendLine("ScaledBorderAndShadow: yes");
        builder.AppendLine("WrapStyle: 0");
        builder.AppendLine();
        builder.AppendLine("[V4+ Styles]");
        builder.AppendLine("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding");
        // The values follow the Format line's 23 columns. Secondary and back colours, scale,
        // spacing, angle, border style 1 and encoding 1 are fixed, and MarginHorizontal fills both
        // MarginL and MarginR.
        builder.Append("Style: Default,").Append(EscapeAssField(style.FontFamily)).Append(',')
            .Append(style.FontSize.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(ToAssColor(style.PrimaryColor)).Append(",&H000000FF,")
            .Append(ToAssColor(style.OutlineColor)).Append(",&H80000000,")
            .Append(style.Bold ? "-1" : "0").Append(',').Append(style.Italic ? "-1" : "0").Append(",0,0,100,100,0,0,1,")
            .Append(style.OutlineWidth.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(style.ShadowDepth.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(ToAssAlignment(style.Position)).Append(',').Append(style.MarginHorizontal).Append(',')
            .Append(style.MarginHorizontal).Append(',').Append(style.MarginVertical).AppendLine(",1");
        builder.AppendLine();
        builder.AppendLine("[Events]");
        builder.AppendLine("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text");
        foreach (var cue in document.Cues.OrderBy(cue => cue.Start).ThenBy(cue => cue.End))
        {
            // Every cue names the Default style, whatever its StyleName holds, with zero margins
            // so the style's margins apply.
            builder.Append("Dialogue: 0,").Append(FormatAssTime(cue.Start)).Append(',').Append(FormatAssTime(cue.End))
                .Append(",Default,,0,0,0,,").AppendLine(EscapeAssText(cue.Text));
        }
        return builder.ToString();
    }

    /// <summary>
    /// The comma is swapped for a dot, so "01:02:03,456" parses; exactly three fraction digits are
    /// needed and negative results are rejected.
    /// </summary>
    private static bool TryParseSrtTime(string text, out TimeSpan value) =>
        TimeSpan.TryParseExact(text.Trim().Replace(',', '.'), ["h\\:mm\\:ss\\.fff", "hh\\:mm\\:ss\\.fff"], CultureInfo.InvariantCulture, out value) && value >= TimeSpan.Zero;
    /// <summary>
    /// Accepts two-digit centiseconds or three-digit milliseconds, so "0:00:01.50" is 1.5 s.
    /// </summary>
    private static bool TryParseAssTime(string text, out TimeSpan value) =>
        TimeSpan.TryParseExact(text.Trim(), ["h\\:mm\\:ss\\.ff", "hh\\:mm\\:ss\\.ff", "h\\:mm\\:ss\\.fff"], CultureInfo.InvariantCulture, out value) && value >= TimeSpan.Zero;
    /// <summary>
    /// TotalHours lets the hour field go past 23; 1 h 2 min 3.456 s becomes "01:02:03,456".
    /// </summary>
    private static string FormatSrtTime(TimeSpan value) => $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00},{value.Milliseconds:000}";
    /// <summary>
    /// Milliseconds are cut down to centiseconds, so 3.456 s is written as "0:00:03.45".
    /// </summary>
    private static string FormatAssTime(TimeSpan value) => $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds / 10:00}";
    /// <summary>
    /// CRLF is replaced first, so "\r\n" becomes one "\n" and not two.
    /// </summary>
    private static string NormalizeLines(string input) => input.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    private static string[] Csv(string input) => input.Split(',', StringSplitOptions.TrimEntries);
    private static string[] SplitCsvWithLimit(string input, int count) => input.Split(',', count, StringSplitOptions.TrimEntries);

    /// <summary>
    /// Column names match case-insensitively and the first match wins; the fallback is used when
    /// the column is missing or the row has fewer values.
    /// </summary>
    private static string Value(string[] names, string[] values, string name, string fallback = "")
    {
        var index = Array.FindIndex(names, candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index < values.Length ? values[index].Trim() : fallback;
    }

    private static double ParseDouble(string value, double fallback) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    private static int ParseInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    /// <summary>
    /// A comma would shift every later style column, so it becomes a space, as do line breaks.
    /// </summary>
    private static string EscapeAssField(string value) => value.Replace(',', ' ').Replace("\r", " ").Replace("\n", " ");
    /// <summary>
    /// Backslashes are doubled first so the escapes added next are not doubled too. Braces are
    /// escaped so they are not read as override blocks, and newlines become \N.
    /// </summary>
    private static string EscapeAssText(string value) => NormalizeLines(value).Replace("\\", "\\\\", StringComparison.Ordinal).Replace("{", "\\{", StringComparison.Ordinal).Replace("}", "\\}", StringComparison.Ordinal).Replace("\n", "\\N", StringComparison.Ordinal);
    /// <summary>
    /// \N and \n become newlines, \h a space, and \{, \} and \\ their literal character; any other
    /// backslash sequence, such as an override tag, is left as it is.
    /// </summary>
    private static string UnescapeAssText(string value) => Regex.Replace(value, @"\\([Nn]|[Hh]|[{}\\])", match => match.Groups[1].Value switch { "N" or "n" => Environment.NewLine, "H" or "h" => " ", var escaped => escaped });

    private static string ToAssColor(string rgb)
    {
        var normalized = new SubtitleStyle { PrimaryColor = rgb }.Normalize().PrimaryColor;
        // For a normalized "#FF8000" this gives "&H000080FF", with alpha 00 followed by blue,
        // green and red.
        return "&H00" + normalized[5..7] + normalized[3..5] + normalized[1..3];
    }

    private static string FromAssColor(string value, string fallback)
    {
        // "&H00FF8000" is stripped to "00FF8000", and its last six digits are read as BBGGRR; any
        // alpha digits are dropped.
        var text = value.Trim().TrimStart('&').TrimStart('H', 'h').PadLeft(8, '0');
        if (text.Length < 6 || !text.TakeLast(6).All(Uri.IsHexDigit)) return fallback;
        var bgr = new string(text.TakeLast(6).ToArray());
        // "FF8000" reorders to "#0080FF".
        return ("#" + bgr[4..6] + bgr[2..4] + bgr[0..2]).ToUpperInvariant();
    }

    /// <summary>
    /// ASS numbers alignment like a keypad: 1–3 bottom, 4–6 middle and 7–9 top, from left to right;
    /// unknown values map to 2.
    /// </summary>
    private static int ToAssAlignment(SubtitlePosition position) => position switch
    {
        SubtitlePosition.BottomLeft => 1,
        SubtitlePosition.BottomCenter => 2,
        SubtitlePosition.BottomRight => 3,
        SubtitlePosition.MiddleLeft => 4,
        SubtitlePosition.Center => 5,
        SubtitlePosition.MiddleRight => 6,
        SubtitlePosition.TopLeft => 7,
        SubtitlePosition.TopCenter => 8,
        SubtitlePosition.TopRight => 9,
        _ => 2
    };

    private static SubtitlePosition FromAssAlignment(int alignment) => alignment switch
    {
        1 => SubtitlePosition.BottomLeft,
        2 => SubtitlePosition.BottomCenter,
        3 => SubtitlePosition.BottomRight,
        4 => SubtitlePosition.MiddleLeft,
        5 => SubtitlePosition.Center,
        6 => SubtitlePosition.MiddleRight,
        7 => SubtitlePosition.TopLeft,
        8 => SubtitlePosition.TopCenter,
        9 => SubtitlePosition.TopRight,
        _ => SubtitlePosition.BottomCenter
    };

    /// <summary>
    /// Errors are swallowed so cleanup cannot hide the exception being rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    [GeneratedRegex(@"\n[\t ]*\n+", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLineRegex();
}
