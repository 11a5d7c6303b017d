/*
 * Turns queued media items into a DVD-Video folder and/or ISO image. AuthorAsync expands the items
 * into titles and validates the request. It then picks one video bitrate for all titles from their
 * total duration and encodes each title with ffmpeg. After that it can draw a menu, and it writes
 * a dvdauthor XML, runs dvdauthor and, if asked, mkisofs, all inside a temporary work folder.
 * Results are moved out under unique names, and the work folder is deleted whether the run
 * succeeds or fails. Tools started by RunToolAsync are recorded in _activeProcess under
 * _processGate so CancelActive can kill them from another thread. Log text from every stage
 * collects in one StringBuilder that is returned with the result.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Encodes queued items as DVD-Video titles and authors a VIDEO_TS folder and/or ISO image, with an optional menu.</summary>
public sealed class DiscAuthoringService
{
    /// <summary>
    /// ValidateRequest rejects a menu when the expanded title count exceeds this; without a menu
    /// any number of titles is accepted.
    /// </summary>
    private const int MaximumMenuTitles = 8;
    /// <summary>
    /// Guards _activeProcess, which RunToolAsync sets and clears while CancelActive may read it
    /// from another thread.
    /// </summary>
    private readonly object _processGate = new();
    private readonly FfmpegLocator _ffmpeg;
    private readonly DiscToolLocator _tools;
    /// <summary>
    /// Holds only a process started by RunToolAsync, so ffmpeg encodes run through
    /// ConversionService are never tracked here; null between tools.
    /// </summary>
    private Process? _activeProcess;

    public DiscAuthoringService(FfmpegLocator ffmpeg, DiscToolLocator tools)
    {
        _ffmpeg = ffmpeg;
        _tools = tools;
    }

    public event EventHandler<DiscAuthoringProgress>? ProgressChanged;

    /// <summary>
    /// Kills the tracked tool and its children but leaves the caller's token alone, so unless that
    /// token is also cancelled, RunToolAsync reports the killed tool through its exit-code path.
    /// </summary>
    public void CancelActive()
    {
        lock (_processGate)
        {
            try
            {
                if (_activeProcess is { HasExited: false })
                {
                    _activeProcess.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // The exited process may already have disappeared.
            }
        }
    }

    /// <summary>
    /// Steps must run in this order: tool checks, title expansion, validation, encoding, optional
    /// menu, dvdauthor, optional ISO, then the commit moves. The work folder sits inside the output
    /// directory, so the final Directory.Move and File.Move stay within one folder tree.
    /// </summary>
    public async Task<DiscAuthoringResult> AuthorAsync(
        IReadOnlyList<MediaItem> sourceItems,
        DiscAuthoringOptions options,
        CancellationToken cancellationToken)
    {
        _ffmpeg.EnsureAvailable();
        _tools.EnsureAvailable();
        var titles = ExpandTitles(sourceItems);
        ValidateRequest(sourceItems, titles, options);
        var outputDirectory = Path.GetFullPath(options.OutputDirectory);
        Directory.CreateDirectory(outputDirectory);
        var safeTitle = SanitizeFileName(options.DiscTitle, "My Video DVD");
        var pal = options.Standard == DiscStandard.Pal;
        var work = Path.Combine(outputDirectory, ".fvc-dvd-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        var diagnostics = new StringBuilder();
        diagnostics.AppendLine($"Started UTC: {DateTimeOffset.UtcNow:O}");
        diagnostics.AppendLine($"Titles: {titles.Count}; Standard: {options.Standard}; Capacity: {options.Capacity}; Quality: {options.Quality}; Menu: {options.MenuTheme}; Widescreen: {options.Widescreen}");
        try
        {
            // Each title counts as at least one tick, so zero-length durations still add to a
            // positive total for the bitrate division.
            var totalDuration = TimeSpan.FromTicks(titles.Sum(title => Math.Max(1L, title.Duration.Ticks)));
            var bitrate = ResolveVideoBitrate(options, totalDuration);
            diagnostics.AppendLine($"Requested video bitrate: {bitrate} kbps");
            var conversion = new ConversionService(_ffmpeg);
            // The progress handler reads currentTitle as the loop advances it, so title i at p
            // percent maps to 2 + (i + p/100) / n × 78; for example, the second of three titles at
            // 50% gives 2 + 1.5/3 × 78 = 41.
            int currentTitle = 0;
            conversion.ProgressChanged += (_, progress) =>
            {
                var overall = 2.0 + ((currentTitle + progress.Percent / 100.0) / titles.Count) * 78.0;
                Raise(overall, T("Encoding DVD title {0} of {1}", currentTitle + 1, titles.Count), progress.Message);
            };
            var encoded = new List<string>();
            for (currentTitle = 0; currentTitle < titles.Count; currentTitle++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var output = Path.Combine(work, "t", $"{currentTitle + 1:000}.mpg");
                var job = FfmpegCommandBuilder.BuildDvdTitle(titles[currentTitle].Media, output, pal, options.Widescreen, bitrate);
                var result = await conversion.ExecuteCustomJobAsync(job, titles[currentTitle].Media, cancellationToken,
                    "Encoding DVD title",
                    $"DVD title {currentTitle + 1}/{titles.Count}");
                diagnostics.AppendLine(result.DiagnosticLog);
                // A job that reports no output path stops the whole run; the finally block then
                // deletes the partial work folder.
                encoded.Add(result.OutputPath ?? throw new InvalidDataException(T("A DVD title was not created.")));
            }

            string? menu = null;
            if (options.MenuTheme != DiscMenuTheme.None)
            {
                Raise(82, T("Creating DVD menu"), T("Drawing the menu and its buttons"));
                menu = await CreateMenuAsync(work, options, titles, diagnostics, cancellationToken);
            }

            Raise(86, T("Authoring DVD-Video folder"), T("Writing VIDEO_TS"));
            var dvdFolder = Path.Combine(work, "dvd");
            // Title paths are made relative to the work folder because dvdauthor runs there with
            // dest="dvd", so the XML never holds absolute paths.
            await File.WriteAllTextAsync(Path.Combine(work, "dvd.xml"), BuildDvdAuthorXml(encoded.Select(path => Path.GetRelativePath(work, path)).ToList(), menu, pal, options.Widescreen), new UTF8Encoding(false), cancellationToken);
            await RunToolAsync("dvdauthor", _tools.DvdAuthorPath, ["-x", "dvd.xml"], work, diagnostics, cancellationToken);
            // The presence of VIDEO_TS.IFO is the only check that dvdauthor produced a usable
            // folder.
            if (!File.Exists(Path.Combine(dvdFolder, "VIDEO_TS", "VIDEO_TS.IFO")))
                throw new InvalidDataException(T("The DVD folder did not pass final validation."));
            // Size is measured from the authored folder before any move, and it is measured even
            // when only an ISO is kept.
            long authoredBytes = Directory.EnumerateFiles(dvdFolder, "*", SearchOption.AllDirectories).Sum(path => new FileInfo(path).Length);

            string? temporaryIso = null;
            if (options.CreateIso)
            {
                Raise(93, T("Creating DVD ISO image"), T("Writing a DVD-Video disc image"));
                temporaryIso = Path.Combine(work, "dvd.iso");
                // Both names are relative to the work folder that mkisofs runs in, and the volume
                // label is derived from the already sanitized title.
                await RunToolAsync("mkisofs", _tools.MkIsoFsPath, ["-dvd-video", "-udf", "-V", SanitizeVolumeLabel(safeTitle), "-o", "dvd.iso", "dvd"], work, diagnostics, cancellationToken);
                if (!File.Exists(temporaryIso)) throw new InvalidDataException(T("The DVD ISO image did not pass final validation."));
            }

            // This is the last cancellation point, because once the moves begin, a partly
            // committed result cannot be rolled back.
            cancellationToken.ThrowIfCancellationRequested();
            // When no folder is requested, the authored folder stays in the work folder and is
            // deleted with it; otherwise it is named "<title> DVD", or "<title> DVD (2)" and so on
            // if that name is taken.
            var committedFolder = options.CreateFolder ? MoveToAvailable(dvdFolder, outputDirectory, safeTitle + " DVD", string.Empty, directory: true) : null;
            var committedIso = temporaryIso is null ? null : MoveToAvailable(temporaryIso, outputDirectory, safeTitle, ".iso", directory: false);
            diagnostics.AppendLine($"Completed UTC: {DateTimeOffset.UtcNow:O}; folder={committedFolder is not null}; iso={committedIso is not null}");
            // The progress detail shows the ISO path if there is one, else the folder, else the
            // output directory.
            Raise(100, T("DVD creation completed"), committedIso ?? committedFolder ?? outputDirectory);
            return new DiscAuthoringResult(committedFolder, committedIso, authoredBytes, titles.Count, diagnostics.ToString());
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the exception that is already
            // propagating.
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Draws the menu background with the disc title and one numbered row per title, then makes two
    /// transparent PNG overlays with the same row boxes in the highlight and select colours. It
    /// writes a spumux XML whose buttons use those rectangles and has spumux add them to
    /// menu-bg.mpg, producing menu.mpg. For PAL (height 576) top is 144, so the third row's box
    /// spans y 216–248 and its text starts at y 224.
    /// </summary>
    private async Task<string> CreateMenuAsync(string work, DiscAuthoringOptions options, IReadOnlyList<DvdTitle> titles, StringBuilder diagnostics, CancellationToken token)
    {
        var pal = options.Standard == DiscStandard.Pal;
        var height = pal ? 576 : 480;
        // Dark uses its own four colours; every other non-None theme uses the second set.
        var (background, text, highlight, select) = options.MenuTheme == DiscMenuTheme.Dark
            ? ("0x111111", "0xDDDDDD", "0xFF8C1A", "0xFFFFFF")
            : ("0x203A5C", "0xFFFFFF", "0xF2C14E", "0x7FD17F");
        const int rowHeight = 36;
        var top = height / 4;
        // Text and font go through files in the work folder so that no title or path needs filter escaping;
        // without a font file (no Windows Arial) drawtext asks fontconfig for its default font.
        var windowsFont = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
        // Empty when the font file is absent, so the drawtext filters carry no fontfile option.
        var font = File.Exists(windowsFont) ? ":fontfile=menu.ttf" : string.Empty;
        if (font.Length > 0) File.Copy(windowsFont, Path.Combine(work, "menu.ttf"));
        await File.WriteAllTextAsync(Path.Combine(work, "m0.txt"), string.IsNullOrWhiteSpace(options.DiscTitle) ? "My Video DVD" : options.DiscTitle.Trim(), new UTF8Encoding(false), token);
        var textFilters = new List<string> { $"drawtext=textfile=m0.txt{font}:expansion=none:fontcolor={text}:fontsize=34:x=(w-text_w)/2:y={top - 64}" };
        var boxes = new List<(int Y, int Height)>();
        for (int index = 0; index < titles.Count; index++)
        {
            var y = top + index * rowHeight;
            // An item with a blank title is listed under its file name.
            var name = string.IsNullOrWhiteSpace(titles[index].Media.Title) ? titles[index].Media.FileName : titles[index].Media.Title;
            await File.WriteAllTextAsync(Path.Combine(work, $"m{index + 1}.txt"), $"{index + 1}. {name}  ({FormatDuration(titles[index].Duration)})", new UTF8Encoding(false), token);
            textFilters.Add($"drawtext=textfile=m{index + 1}.txt{font}:expansion=none:fontcolor={text}:fontsize=22:x=96:y={y + 8}");
            boxes.Add((y, rowHeight - 4));
        }
        // Outlines are 3 pixels thick at full opacity, and each spans x 80 to 640 so it matches
        // the button coordinates in menu.xml.
        string Boxes(string color) => string.Join(',', boxes.Select(box => $"drawbox=x=80:y={box.Y}:w=560:h={box.Height}:color={color}@1:t=3"));

        await RunToolAsync("ffmpeg.menu", _ffmpeg.FfmpegPath,
        [
            "-nostdin", "-hide_banner", "-v", "error", "-y",
            "-f", "lavfi", "-i", $"color=c={background}:s=720x{height}:r={(pal ? "25" : "30000/1001")}:d=1",
            "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo",
            "-vf", string.Join(',', textFilters), "-t", "1",
            "-target", pal ? "pal-dvd" : "ntsc-dvd", "-aspect", options.Widescreen ? "16:9" : "4:3", "menu-bg.mpg"
        ], work, diagnostics, token);
        // Both overlays are drawn from the same box list and differ only in colour, so the
        // highlight and select states cover identical areas.
        foreach (var (file, color) in new[] { ("highlight.png", highlight), ("select.png", select) })
        {
            await RunToolAsync("ffmpeg.buttons", _ffmpeg.FfmpegPath,
            [
                "-nostdin", "-hide_banner", "-v", "error", "-y",
                "-f", "lavfi", "-i", $"color=c=black@0:s=720x{height},format=rgba",
                "-vf", Boxes(color), "-frames:v", "1", file
            ], work, diagnostics, token);
        }
        // Button rectangles repeat the drawbox geometry (x1 = 80 + 560, y1 = Y + Height); if one
        // side changes without the other, the highlights no longer line up with the boxes.
        await File.WriteAllTextAsync(Path.Combine(work, "menu.xml"),
            $"<subpictures format=\"{(pal ? "PAL" : "NTSC")}\"><stream><spu start=\"00:00:00.00\" force=\"yes\" highlight=\"highlight.png\" select=\"select.png\">" +
            string.Concat(boxes.Select((box, index) => $"<button name=\"{index + 1}\" x0=\"80\" y0=\"{box.Y}\" x1=\"640\" y1=\"{box.Y + box.Height}\"/>")) +
            "</spu></stream></subpictures>",
            new UTF8Encoding(false), token);
        // spumux reads the background from standard input and writes the muxed menu to standard
        // output, so both are routed through files in the work folder.
        await RunToolAsync("spumux", _tools.SpumuxPath, ["-m", "dvd", "menu.xml"], work, diagnostics, token, "menu-bg.mpg", "menu.mpg");
        // This is a relative name, because BuildDvdAuthorXml places it in a dvdauthor XML that is
        // read from the work folder.
        return "menu.mpg";
    }

    /// <summary>
    /// With a menu, first play jumps to the menu, each button n jumps to title n, and every title
    /// returns to the menu when it ends. Without one, first play starts title 1 and each title
    /// chains to the next. For three titles this gives "jump title 2;", "jump title 3;" and then
    /// "exit;".
    /// </summary>
    private static string BuildDvdAuthorXml(IReadOnlyList<string> titles, string? menu, bool pal, bool widescreen)
    {
        // In the 16:9 case the aspect value closes its own quote and adds widescreen="nopanscan"
        // as a second attribute; 4:3 gets only the aspect attribute.
        var video = $"<video format=\"{(pal ? "pal" : "ntsc")}\" aspect=\"{(widescreen ? "16:9\" widescreen=\"nopanscan" : "4:3")}\"/>";
        var xml = new StringBuilder("<dvdauthor dest=\"dvd\">");
        // dvdauthor needs the VMGM's video format even when the disc has no menu.
        xml.Append("<vmgm><fpc>").Append(menu is null ? "jump title 1;" : "jump vmgm menu 1;").Append("</fpc><menus>").Append(video);
        if (menu is not null)
        {
            xml.Append("<pgc entry=\"title\"><vob file=\"").Append(menu).Append("\" pause=\"inf\"/>");
            for (int index = 0; index < titles.Count; index++) xml.Append($"<button name=\"{index + 1}\">jump title {index + 1};</button>");
            xml.Append("</pgc>");
        }
        xml.Append("</menus></vmgm>");
        xml.Append("<titleset><titles>").Append(video);
        for (int index = 0; index < titles.Count; index++)
        {
            var post = menu is not null ? "call vmgm menu 1;" : index + 1 < titles.Count ? $"jump title {index + 2};" : "exit;";
            // Title file names are XML-escaped because they come from paths; the menu name needs
            // no escaping since it is a fixed literal.
            xml.Append("<pgc><vob file=\"").Append(SecurityElement.Escape(titles[index])).Append("\" chapters=\"0\"/><post>").Append(post).Append("</post></pgc>");
        }
        return xml.Append("</titles></titleset></dvdauthor>").ToString();
    }

    /// <summary>
    /// Arguments go through ArgumentList, so no shell quoting is needed. Standard error, and
    /// standard output unless it is redirected to a file, are read concurrently into one shared
    /// tail buffer. When a stage fails, its error message quotes the last non-blank tail line, or
    /// the exit code if there is none. The stage's exit code and tail are written to diagnostics
    /// whether the stage succeeds or fails.
    /// </summary>
    private async Task RunToolAsync(string stage, string path, IReadOnlyList<string> arguments, string workingDirectory, StringBuilder diagnostics, CancellationToken token,
        string? standardInputFile = null, string? standardOutputFile = null)
    {
        var startInfo = new ProcessStartInfo(path)
        {
            WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = standardInputFile is not null,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        // The two reader tasks share this queue, so every access locks on it.
        var tail = new Queue<string>();
        int? exitCode = null;
        try
        {
            if (!process.Start()) throw new InvalidOperationException(T("The DVD authoring component could not start."));
            lock (_processGate) _activeProcess = process;
            // This registration kills the tool tree if the token is cancelled; it is disposed when
            // the try block ends.
            using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
            var errorTask = ReadTailAsync(process.StandardError, tail);
            var outputTask = standardOutputFile is null
                ? ReadTailAsync(process.StandardOutput, tail)
                : CopyToFileAsync(process.StandardOutput.BaseStream, Path.Combine(workingDirectory, standardOutputFile));
            var inputTask = standardInputFile is null
                ? Task.CompletedTask
                : CopyFromFileAsync(Path.Combine(workingDirectory, standardInputFile), process.StandardInput);
            try
            {
                await process.WaitForExitAsync(token);
                // The streams are drained after exit so the tail is complete before it is read for
                // the failure reason or the log.
                await Task.WhenAll(errorTask, outputTask, inputTask);
            }
            catch (OperationCanceledException ex)
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                // The wait ignores the token so the process has truly exited before the
                // cancellation is rethrown with its original stack trace.
                try { await process.WaitForExitAsync(CancellationToken.None); } catch { }
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            exitCode = process.ExitCode;
            // Cancellation wins over the exit code, even for a tool that exited cleanly.
            token.ThrowIfCancellationRequested();
            if (exitCode != 0)
            {
                string reason;
                lock (tail) reason = tail.LastOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? $"exit code {exitCode}";
                throw new InvalidOperationException(T("DVD authoring failed in {0}: {1}", stage, reason));
            }
        }
        finally
        {
            // The exit code is "unavailable" when the tool did not start or the wait was
            // cancelled.
            diagnostics.AppendLine($"--- stage={stage}; tool={Path.GetFileName(path)}; exit.code={(exitCode?.ToString(CultureInfo.InvariantCulture) ?? "unavailable")} ---");
            lock (tail) foreach (var line in tail) diagnostics.AppendLine(line);
            // The field is cleared only if it still points at this process, so the record of a
            // newer tool is never dropped.
            lock (_processGate) if (ReferenceEquals(_activeProcess, process)) _activeProcess = null;
        }
    }

    /// <summary>
    /// Keeps at most the last 60 lines, and cuts each line to 1024 characters plus an ellipsis.
    /// </summary>
    private static async Task ReadTailAsync(StreamReader reader, Queue<string> tail)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            lock (tail)
            {
                if (tail.Count == 60) tail.Dequeue();
                tail.Enqueue(line.Length <= 1024 ? line : line[..1024] + "…");
            }
        }
    }

    /// <summary>
    /// Copies raw bytes from the base stream so binary output such as the muxed menu is not decoded
    /// as text.
    /// </summary>
    private static async Task CopyToFileAsync(Stream source, string destination)
    {
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
        await source.CopyToAsync(output);
    }

    /// <summary>
    /// Closing standard input signals end of data to the tool; if the tool closes the pipe early,
    /// the resulting IOException is swallowed.
    /// </summary>
    private static async Task CopyFromFileAsync(string source, StreamWriter destination)
    {
        try
        {
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
            await input.CopyToAsync(destination.BaseStream);
        }
        catch (IOException)
        {
            // The tool stopped reading; its exit code reports why.
        }
        finally
        {
            try { destination.Close(); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Checks run in this order and stop at the first failure; the menu limit applies to expanded
    /// titles, so one item with many segments can exceed it.
    /// </summary>
    private static void ValidateRequest(IReadOnlyList<MediaItem> sourceItems, IReadOnlyList<DvdTitle> titles, DiscAuthoringOptions options)
    {
        if (sourceItems.Count == 0) throw new InvalidOperationException(T("Add at least one video before creating a DVD."));
        if (sourceItems.Any(item => !item.HasVideo)) throw new InvalidOperationException(T("DVD-Video requires every queued item to contain video or an image."));
        if (!options.CreateFolder && !options.CreateIso) throw new InvalidOperationException(T("Choose a DVD folder, ISO image, or both."));
        if (string.IsNullOrWhiteSpace(options.OutputDirectory)) throw new InvalidOperationException(T("Choose an output folder."));
        if (options.MenuTheme != DiscMenuTheme.None && titles.Count > MaximumMenuTitles)
            throw new InvalidOperationException(T("The DVD menu holds at most {0} titles. Choose fewer titles or no menu.", MaximumMenuTitles));
    }

    private sealed record DvdTitle(MediaItem Media, TimeSpan Duration);

    /// <summary>
    /// An item with segments yields one title per segment; otherwise it yields one title over its
    /// trim range. When the range is empty or reversed, five seconds from the start are used, so
    /// TrimStart 10 s with TrimEnd 0 gives 10–15 s.
    /// </summary>
    private static List<DvdTitle> ExpandTitles(IReadOnlyList<MediaItem> items)
    {
        var titles = new List<DvdTitle>();
        foreach (var item in items)
        {
            if (item.Segments.Count > 0)
            {
                titles.AddRange(item.Segments.Select(segment => new DvdTitle(item.CreateSegmentVariant(segment), segment.Duration)));
            }
            else
            {
                var start = item.TrimStart ?? TimeSpan.Zero;
                var end = item.TrimEnd ?? item.Duration;
                if (end <= start) end = start + TimeSpan.FromSeconds(5);
                titles.Add(new DvdTitle(item.CreateSegmentVariant(new MediaSegment { Name = item.Title, Start = start, End = end }), end - start));
            }
        }
        return titles;
    }

    /// <summary>
    /// Fixed qualities use 6000 or 8000 kbps, and any other quality clamps the computed rate to
    /// 1500–8000. The computed rate uses 94% of capacity minus 192 kbps. For 4.7 GB over 7200 s:
    /// 4.7e9 × 8 × 0.94 / 7200 / 1000 − 192 = 4716. At that length High needs 7.37 GB, which fails
    /// the 98% check and throws. The capacity check comes first, and the too-long check applies to
    /// fixed qualities as well.
    /// </summary>
    private static int ResolveVideoBitrate(DiscAuthoringOptions options, TimeSpan duration)
    {
        var fixedRate = options.Quality switch { DiscQuality.High => 8000, DiscQuality.Standard => 6000, _ => 0 };
        var capacity = options.Capacity == DiscCapacity.Dvd9 ? 8_500_000_000.0 : 4_700_000_000.0;
        var available = duration.TotalSeconds <= 0 ? 8000 : (int)Math.Floor(capacity * 8 * 0.94 / duration.TotalSeconds / 1000 - 192);
        var bitrate = fixedRate == 0 ? Math.Clamp(available, 1500, 8000) : fixedRate;
        if (duration.TotalSeconds * (bitrate + 192) * 1000 / 8 > capacity * .98)
            throw new InvalidOperationException(T("The selected quality will not fit this DVD capacity. Choose Long play or a dual-layer DVD."));
        if (available < 1500) throw new InvalidOperationException(T("This project is too long for acceptable DVD quality at the selected capacity."));
        return bitrate;
    }

    /// <summary>
    /// Tries name, then "name (2)", and so on up to 10,000. An IOException is skipped only when the
    /// target has appeared meanwhile; any other IOException propagates.
    /// </summary>
    private static string MoveToAvailable(string source, string parent, string name, string extension, bool directory)
    {
        for (var number = 1; number <= 10_000; number++)
        {
            var suffix = number == 1 ? string.Empty : $" ({number})";
            var target = Path.Combine(parent, name + suffix + extension);
            if (Directory.Exists(target) || File.Exists(target)) continue;
            try
            {
                if (directory) Directory.Move(source, target); else File.Move(source, target);
                return target;
            }
            catch (IOException) when (Directory.Exists(target) || File.Exists(target)) { continue; }
        }
        throw new IOException(T("A unique DVD output name could not be reserved."));
    }

    /// <summary>
    /// Replaces characters the platform forbids in file names with underscores, trims spaces and
    /// trailing dots, and caps the result at 64 characters; "A/B." becomes "A_B", and an empty
    /// result falls back.
    /// </summary>
    private static string SanitizeFileName(string? value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((string.IsNullOrWhiteSpace(value) ? fallback : value.Trim())
            .Select(character => invalid.Contains(character) ? '_' : character)
            .ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe[..Math.Min(64, safe.Length)];
    }

    /// <summary>
    /// Uppercases the value and turns each non-letter, non-digit into an underscore, trims edge
    /// underscores and caps the label at 32 characters; "My Video DVD" becomes "MY_VIDEO_DVD".
    /// </summary>
    private static string SanitizeVolumeLabel(string value)
    {
        var safe = new string(value.ToUpperInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "FVC_DVD" : safe[..Math.Min(32, safe.Length)];
    }

    /// <summary>
    /// Durations under an hour show as "05:07"; longer ones show as "1:05:07".
    /// </summary>
    private static string FormatDuration(TimeSpan value) =>
        value.ToString(value.TotalHours >= 1d ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture);

    private void Raise(double percent, string phase, string detail) => ProgressChanged?.Invoke(this,
        new DiscAuthoringProgress(Math.Clamp(percent, 0, 100), phase, detail));

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
