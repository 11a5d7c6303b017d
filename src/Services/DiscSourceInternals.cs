/*
 * Shared helpers for the disc parsers: path containment and reparse-point checks, size-bounded
 * reads of whole control files, bounds-checked big-endian field readers, DVD time decoding,
 * language-tag cleanup and stream-type naming. ReadBoundedAsync calls RequireSafeFile, which calls
 * RequireSafeDirectory, so containment is checked before the file is opened. All field readers go
 * through Ensure and throw InvalidDataException on truncated data.
 */
using System.Buffers.Binary;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

internal sealed record DiscSourceParserResult(
    IReadOnlyList<DiscSourceTitle> Titles,
    IReadOnlyList<DiscSourceFilteredTitle> FilteredTitles,
    IReadOnlyList<string> Warnings);

internal static class DiscSourceUtilities
{
    public const int DvdSectorSize = 2048;
    public const string UnencryptedOnlyNotice = "Only unencrypted DVD-Video and Blu-ray folder structures are supported. This importer does not decrypt, bypass, or remove CSS, AACS, BD+, or any other access control.";

    public static string FullDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A disc source folder is required.", nameof(path));
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// Returns the first immediate subdirectory whose name matches case-insensitively, or null;
    /// when several case variants exist, the winner depends on enumeration order.
    /// </summary>
    public static string? FindDirectory(string parent, string name) =>
        Directory.EnumerateDirectories(parent, "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase));

    public static string? FindFile(string parent, string name) =>
        Directory.EnumerateFiles(parent, "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Appending the separator makes prefix tests match whole path segments: root D:\Movie then
    /// rejects D:\Movie2\BDMV, which a bare StartsWith would accept.
    /// </summary>
    private static string WithTrailingSeparator(string path) =>
        Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>
    /// Containment is checked twice. The first check compares normalized strings. The second walks
    /// from the target up through each parent to the root and rejects any missing or reparse-point
    /// directory along the way, because a junction inside the tree could redirect reads elsewhere.
    /// </summary>
    public static string RequireSafeDirectory(string root, string path)
    {
        var rootPath = FullDirectory(root);
        var resolved = FullDirectory(path);
        if (!string.Equals(resolved, rootPath, StringComparison.OrdinalIgnoreCase) &&
            !resolved.StartsWith(WithTrailingSeparator(rootPath), StringComparison.OrdinalIgnoreCase))
            throw new DiscSourceException(DiscSourceErrorCode.UnsafePath, "A disc directory points outside the selected source.", resolved);

        var directory = new DirectoryInfo(resolved);
        while (true)
        {
            if (!directory.Exists) throw new DiscSourceException(DiscSourceErrorCode.SourceNotFound, "A required disc directory is missing.", directory.FullName);
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new DiscSourceException(DiscSourceErrorCode.UnsafePath, "Reparse-point directories are not accepted in a disc source.", directory.FullName);
            if (string.Equals(directory.FullName, rootPath, StringComparison.OrdinalIgnoreCase)) break;
            directory = directory.Parent ?? throw new DiscSourceException(DiscSourceErrorCode.UnsafePath, "A disc directory escaped the selected source.", resolved);
        }
        return resolved;
    }

    public static string RequireSafeFile(string root, string path)
    {
        // The root gets a trailing separator here, so the file must sit strictly inside it; its
        // folder is then walked for reparse points before the file itself is checked.
        var rootPath = WithTrailingSeparator(FullDirectory(root));
        var resolved = Path.GetFullPath(path);
        if (!resolved.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            throw new DiscSourceException(DiscSourceErrorCode.UnsafePath, "A disc control file points outside the selected source.", path);
        RequireSafeDirectory(root, Path.GetDirectoryName(resolved) ?? root);
        var file = new FileInfo(resolved);
        if (!file.Exists) throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, "A media file referenced by the disc is missing.", resolved);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new DiscSourceException(DiscSourceErrorCode.UnsafePath, "Reparse-point media files are not accepted in a disc source.", resolved);
        return file.FullName;
    }

    /// <summary>
    /// Reads a whole control file after the containment checks and refuses empty files or files
    /// longer than maximumBytes, so the int cast below cannot overflow.
    /// </summary>
    public static async Task<byte[]> ReadBoundedAsync(string root, string path, int maximumBytes, CancellationToken token)
    {
        var resolved = RequireSafeFile(root, path);
        await using var stream = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (stream.Length <= 0 || stream.Length > maximumBytes)
            throw new DiscSourceException(DiscSourceErrorCode.InvalidControlFile, $"Disc control file size is outside the supported range (1..{maximumBytes} bytes).", resolved);
        var buffer = new byte[(int)stream.Length];
        var offset = 0;
        // ReadAsync may return fewer bytes than requested, so the loop resumes at offset; a zero
        // read before the buffer is full means the file shrank.
        while (offset < buffer.Length)
        {
            token.ThrowIfCancellationRequested();
            var read = await stream.ReadAsync(buffer.AsMemory(offset), token).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException("Disc control file ended while it was being read.");
            offset += read;
        }
        if (stream.Length != buffer.Length) throw new IOException("Disc control file changed while it was being read.");
        return buffer;
    }

    public static ushort U16(ReadOnlySpan<byte> data, int offset)
    {
        Ensure(data, offset, 2);
        return BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
    }

    public static uint U32(ReadOnlySpan<byte> data, int offset)
    {
        Ensure(data, offset, 4);
        return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
    }

    public static string Ascii(ReadOnlySpan<byte> data, int offset, int count)
    {
        Ensure(data, offset, count);
        return System.Text.Encoding.ASCII.GetString(data.Slice(offset, count));
    }

    /// <summary>
    /// Writing the test as offset &gt; Length - count avoids the int overflow that offset + count
    /// could hit with huge offsets read from a file; a zero count at offset Length passes.
    /// </summary>
    public static void Ensure(ReadOnlySpan<byte> data, int offset, int count)
    {
        if (offset < 0 || count < 0 || offset > data.Length - count)
            throw new InvalidDataException("Disc control structure is truncated or contains an out-of-range offset.");
    }

    /// <summary>
    /// Decodes hours, minutes and seconds from BCD bytes and the frame count from the low six bits
    /// of the last byte, whose top two bits choose the rate: 0x40 gives 25, 0xC0 gives 29.97, and
    /// other values add no fraction. For example, 01 23 45 52 is 1h23m45s plus 12 frames at 25 fps,
    /// which is 5025.48 seconds.
    /// </summary>
    public static TimeSpan DvdTime(ReadOnlySpan<byte> fourBytes)
    {
        static int Bcd(byte value)
        {
            var high = value >> 4;
            var low = value & 0xF;
            if (high > 9 || low > 9) throw new InvalidDataException("DVD playback time contains invalid BCD digits.");
            return high * 10 + low;
        }
        Ensure(fourBytes, 0, 4);
        var hours = Bcd(fourBytes[0]);
        var minutes = Bcd(fourBytes[1]);
        var seconds = Bcd(fourBytes[2]);
        if (minutes >= 60 || seconds >= 60) throw new InvalidDataException("DVD playback time is out of range.");
        var frameRate = (fourBytes[3] & 0xC0) switch { 0x40 => 25.0, 0xC0 => 29.97002997002997, _ => 0.0 };
        var frames = Bcd((byte)(fourBytes[3] & 0x3F));
        return TimeSpan.FromSeconds(hours * 3600 + minutes * 60 + seconds + (frameRate > 0 ? frames / frameRate : 0));
    }

    /// <summary>
    /// Keeps only ASCII letters and hyphens, lowercases the result and accepts 2 to 8 characters,
    /// so " EN-us " becomes "en-us" while "e1" becomes "und".
    /// </summary>
    public static string NormalizeLanguage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "und";
        var normalized = new string(value.Trim().Where(ch => char.IsAsciiLetter(ch) || ch == '-').ToArray()).ToLowerInvariant();
        return normalized.Length is >= 2 and <= 8 ? normalized : "und";
    }

    /// <summary>
    /// Maps a stream-type byte to a codec label; unlisted values yield a hex label such as
    /// stream-0x05 instead of failing.
    /// </summary>
    public static string CodecName(byte streamType) => streamType switch
    {
        0x01 => "mpeg1video",
        0x02 => "mpeg2video",
        0x1B => "h264",
        0x20 => "mvc",
        0x24 => "hevc",
        0xEA => "vc1",
        0x03 => "mp1",
        0x04 => "mp2",
        0x0F => "aac",
        0x11 => "aac-latm",
        0x80 => "pcm-bluray",
        0x81 => "ac3",
        0x82 => "dts",
        0x83 => "truehd",
        0x84 => "eac3",
        0x85 => "dts-hd",
        0x86 => "dts-hd-ma",
        0x90 => "pgs",
        0x91 => "igs",
        0x92 => "textst",
        _ => $"stream-0x{streamType:X2}"
    };
}

/// <summary>
/// Keeps the highest percent seen and clamps it to 0..100, so a report of 30 after 40 is sent as
/// 40, and 150 is sent as 100; _last updates even without a sink.
/// </summary>
internal sealed class DiscSourceProgressReporter(IProgress<DiscSourceProgress>? sink)
{
    private double _last;
    public void Report(double percent, string stage, string file, int completed, int total)
    {
        var clamped = Math.Clamp(Math.Max(percent, _last), 0, 100);
        _last = clamped;
        sink?.Report(new DiscSourceProgress(clamped, stage, file, completed, total));
    }
}
