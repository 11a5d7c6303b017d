/*
 * Turns a user-selected folder into a list of importable disc titles. ScanAsync checks the options
 * and the path, then decides whether the folder is, or directly contains, a DVD VIDEO_TS or
 * Blu-ray BDMV tree. It refuses mixed trees and Blu-ray trees that carry protection directories,
 * and hands the chosen tree to the matching parser along with one shared progress reporter. The
 * parser's titles come back with the main feature flagged, and the count of filtered titles
 * becomes a warning. File-system failures become DiscSourceException codes.
 */
using System.Buffers.Binary;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class DiscSourceImportService
{
    /// <summary>
    /// Folder names looked for, case-insensitively, directly under the selected folder, the BDMV
    /// folder and BDMV's parent; finding any one of them rejects the source.
    /// </summary>
    private static readonly string[] BluRayProtectionDirectories = ["AACS", "BDPLUS", "BDSVM"];

    public async Task<DiscSourceScanResult> ScanAsync(
        string sourcePath,
        DiscSourceScanOptions? options = null,
        IProgress<DiscSourceProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        options ??= new DiscSourceScanOptions();
        ValidateOptions(options);
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new DiscSourceException(DiscSourceErrorCode.SourceNotFound, "Select a DVD-Video or Blu-ray folder.", sourcePath);

        // FullDirectory makes the path absolute and strips a trailing separator; malformed paths
        // surface as these exception types and are reported as SourceNotFound instead of escaping
        // raw.
        string selected;
        try { selected = DiscSourceUtilities.FullDirectory(sourcePath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new DiscSourceException(DiscSourceErrorCode.SourceNotFound, "The selected disc source path is invalid.", sourcePath, ex);
        }
        if (!Directory.Exists(selected))
            throw new DiscSourceException(DiscSourceErrorCode.SourceNotFound, "The selected disc source folder does not exist.", selected);
        var reporter = new DiscSourceProgressReporter(progress);
        reporter.Report(0, "Validating disc source", selected, 0, 1);

        try
        {
            // Checking the root against itself only verifies that it exists and is not a reparse
            // point, because the parent walk stops at once.
            DiscSourceUtilities.RequireSafeDirectory(selected, selected);
            cancellationToken.ThrowIfCancellationRequested();
            var selectedName = Path.GetFileName(selected);
            string? video, bdmv;
            // A folder that is itself named VIDEO_TS or BDMV is used directly; otherwise only its
            // immediate children are searched, so a disc tree nested any deeper is not found.
            if (string.Equals(selectedName, "VIDEO_TS", StringComparison.OrdinalIgnoreCase))
            {
                video = selected; bdmv = null;
            }
            else if (string.Equals(selectedName, "BDMV", StringComparison.OrdinalIgnoreCase))
            {
                video = null; bdmv = selected;
            }
            else
            {
                video = DiscSourceUtilities.FindDirectory(selected, "VIDEO_TS");
                bdmv = DiscSourceUtilities.FindDirectory(selected, "BDMV");
            }

            if (video is not null && bdmv is not null)
                throw new DiscSourceException(DiscSourceErrorCode.MixedLayouts,
                    "The selected folder contains both VIDEO_TS and BDMV structures. Select one structure explicitly.", selected);
            if (video is null && bdmv is null)
                throw new DiscSourceException(DiscSourceErrorCode.UnsupportedLayout,
                    "No DVD VIDEO_TS or Blu-ray BDMV structure was found in the selected folder.", selected);

            reporter.Report(4, "Detecting disc layout", selected, 0, 1);
            DiscSourceKind kind;
            DiscSourceParserResult parsed;
            if (video is not null)
            {
                // Re-resolving the child under the selected root rejects a VIDEO_TS or BDMV that
                // is a reparse point or resolves outside the selected folder.
                video = DiscSourceUtilities.RequireSafeDirectory(selected, video);
                kind = DiscSourceKind.DvdVideo;
                parsed = await DiscSourceDvdParser.ParseAsync(video, options, reporter, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                bdmv = DiscSourceUtilities.RequireSafeDirectory(selected, bdmv!);
                RejectProtectedBluRay(selected, bdmv);
                kind = DiscSourceKind.BluRay;
                parsed = await DiscSourceBluRayParser.ParseAsync(bdmv, options, reporter, cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (parsed.Titles.Count == 0)
                throw new DiscSourceException(DiscSourceErrorCode.NoTitles,
                    "No playable logical titles remain after damaged, duplicate, menu, and short-title filtering.", selected);

            // The main feature is the longest title, with ties going to the lowest number; for
            // example, 90-minute titles 3 and 1 give title 1. First() cannot fail because the
            // empty case threw above.
            var mainFeatureId = parsed.Titles.OrderByDescending(title => title.Duration).ThenBy(title => title.Number).First().Id;
            // Records are copied with IsMainFeature set for each title whose Id matches ordinally;
            // every other title gets false, whatever the parser set.
            var titles = parsed.Titles.Select(title => title with { IsMainFeature = string.Equals(title.Id, mainFeatureId, StringComparison.Ordinal) }).ToArray();
            var warnings = parsed.Warnings.ToList();
            if (parsed.FilteredTitles.Count > 0)
                warnings.Add($"{parsed.FilteredTitles.Count} duplicate, menu/short, damaged, or incomplete title(s) were hidden.");
            reporter.Report(100, "Disc titles ready", selected, titles.Length, titles.Length);
            return new DiscSourceScanResult(
                selected,
                kind,
                DiscSourceProtectionState.NotDetected,
                titles.AsReadOnly(),
                parsed.FilteredTitles,
                warnings.AsReadOnly(),
                DiscSourceUtilities.UnencryptedOnlyNotice);
        }
        catch (OperationCanceledException) { throw; }
        catch (DiscSourceException) { throw; }
        catch (UnauthorizedAccessException ex) { throw new DiscSourceException(DiscSourceErrorCode.UnsafePath, "The selected disc source cannot be read with the current Windows permissions.", selected, ex); }
        catch (IOException ex) { throw new DiscSourceException(DiscSourceErrorCode.InvalidControlFile, "The disc source could not be read safely: " + ex.Message, selected, ex); }
    }

    /// <summary>
    /// The set is case-insensitive, so the selected folder, BDMV and BDMV's parent are each
    /// searched once even when two of them are the same folder. The method throws ProtectedSource
    /// naming the first protection directory it finds.
    /// </summary>
    private static void RejectProtectedBluRay(string selected, string bdmv)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { selected, bdmv };
        var parent = Directory.GetParent(bdmv)?.FullName;
        if (parent is not null) candidates.Add(parent);
        foreach (var directory in candidates)
        {
            if (!Directory.Exists(directory)) continue;
            foreach (var protection in BluRayProtectionDirectories)
            {
                var path = DiscSourceUtilities.FindDirectory(directory, protection);
                if (path is not null)
                    throw new DiscSourceException(DiscSourceErrorCode.ProtectedSource,
                        "The Blu-ray source contains " + protection + " access-control data. Only unencrypted sources are supported; this app does not decrypt or bypass protection.", path);
            }
        }
    }

    /// <summary>
    /// Rejects negative minimum durations, angles below 1 and playlist limits outside 1 to 100,000;
    /// boundary values such as a zero duration, angle 1 and 100,000 playlists pass.
    /// </summary>
    private static void ValidateOptions(DiscSourceScanOptions options)
    {
        if (options.MinimumTitleDuration < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "Minimum title duration cannot be negative.");
        if (options.PreferredAngle < 1)
            throw new ArgumentOutOfRangeException(nameof(options), "Preferred DVD angle must be at least one.");
        if (options.MaximumPlaylists is < 1 or > 100000)
            throw new ArgumentOutOfRangeException(nameof(options), "Maximum playlist count must be between 1 and 100,000.");
    }
}
