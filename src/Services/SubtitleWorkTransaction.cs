/*
 * Stages an edited subtitle document as an ASS file in a work folder and returns a candidate that
 * either publishes or deletes it. PrepareAsync checks the inputs and the document and writes a
 * uniquely named candidate through SubtitleFileService.SaveAsync. The caller then calls Commit,
 * which renames the candidate to "{mediaId}.ass" and replaces any earlier file, or Dispose, which
 * deletes it. Both re-check that the folder is not a reparse point and that both paths sit
 * directly in it under their expected names. A lock and a state field keep a candidate from being
 * both committed and deleted.
 */
using System.IO;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class SubtitleWorkTransaction
{
    /// <summary>
    /// Checks shape only: 2–8 letters, then hyphen-separated subtags of 1–8 letters or digits, so
    /// "zh-Hant-TW" passes and "e" fails.
    /// </summary>
    private static readonly Regex LanguageTag = new("^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const string CandidatePrefix = ".fvc-subtitle-";
    private const string CandidateSuffix = ".candidate.ass";
    private readonly SubtitleFileService _files;
    private readonly string _root;

    public SubtitleWorkTransaction(SubtitleFileService? files = null, string? root = null)
    {
        _files = files ?? new SubtitleFileService();
        // Resolving to a full path once makes the folder comparisons in OwnedSubtitleCandidate
        // exact.
        _root = Path.GetFullPath(root ?? AppDataPaths.UnderProduct("SubtitleWork"));
    }

    public string RootPath => _root;

    /// <summary>
    /// One committed file per media id, named with its 32 hex digits and no hyphens.
    /// </summary>
    public string GetCommittedPath(Guid mediaId)
        => Path.Combine(_root, $"{mediaId:N}.ass");

    public async Task<OwnedSubtitleCandidate> PrepareAsync(
        SubtitleDocument document,
        Guid mediaId,
        SubtitleOutputMode mode,
        string language,
        string title,
        bool isDefault,
        bool isForced,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (mediaId == Guid.Empty) throw new ArgumentException("The media item identity is missing.", nameof(mediaId));
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        var normalizedLanguage = ValidateLanguage(language);
        var normalizedTitle = ValidateTitle(title);
        // A document with no cues is refused here, whatever Validate allows.
        if (document.Cues.Count == 0) throw new InvalidOperationException("Add at least one subtitle cue before applying subtitles.");

        // Fail before streaming when the current editable document is invalid.
        _files.Serialize(document, SubtitleFileFormat.AdvancedSubStationAlpha);
        cancellationToken.ThrowIfCancellationRequested();
        // The root is created and checked before any file is written into it.
        EnsureOwnedRoot();

        // The nonce keeps candidates from overlapping PrepareAsync calls for the same media apart.
        var nonce = Guid.NewGuid().ToString("N");
        var candidatePath = Path.Combine(_root, $"{CandidatePrefix}{mediaId:N}-{nonce}{CandidateSuffix}");
        var committedPath = GetCommittedPath(mediaId);
        try
        {
            await _files.SaveAsync(document, candidatePath, SubtitleFileFormat.AdvancedSubStationAlpha, overwrite: false, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return new OwnedSubtitleCandidate(
                _root, candidatePath, committedPath, mediaId, nonce, mode, normalizedLanguage, normalizedTitle, isDefault, isForced);
        }
        catch
        {
            // SaveAsync already removes its own partial file; this removes a candidate that was
            // fully saved when cancellation hit afterwards.
            TryDelete(candidatePath);
            throw;
        }
    }

    private static string ValidateLanguage(string? language)
    {
        var normalized = (language ?? string.Empty).Trim();
        if (!LanguageTag.IsMatch(normalized)) throw new FormatException("Use a valid BCP 47 language tag, such as en, zh-CN, or und.");
        return normalized;
    }

    private static string ValidateTitle(string? title)
    {
        // A null title becomes empty, which is allowed; tabs and newlines count as control
        // characters.
        var normalized = (title ?? string.Empty).Trim();
        if (normalized.Length > 256 || normalized.Any(character => char.IsControl(character)))
            throw new FormatException("The subtitle track title is too long or contains an unsupported control character.");
        return normalized;
    }

    private void EnsureOwnedRoot()
    {
        Directory.CreateDirectory(_root);
        // Only the root itself is checked, and the same check repeats in ValidateOwnership before
        // every commit or delete.
        if ((File.GetAttributes(_root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The subtitle work folder cannot be a symbolic link or junction.");
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    internal static bool IsOwnedCandidateName(Guid mediaId, string nonce, string path)
    {
        var expected = $"{CandidatePrefix}{mediaId:N}-{nonce}{CandidateSuffix}";
        // The whole file name must match, case-insensitively, including this candidate's own
        // nonce.
        return Path.GetFileName(path).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Owns an unapplied temporary subtitle stored in the application's private work folder.
/// </summary>
public sealed class OwnedSubtitleCandidate : IDisposable
{
    private readonly object _gate = new();
    private readonly string _root;
    private readonly Guid _mediaId;
    private readonly string _nonce;
    /// <summary>
    /// Changed only under _gate, and read without it by IsPending through Volatile.Read.
    /// </summary>
    private int _state; // 0 = pending, 1 = committed, 2 = disposed

    internal OwnedSubtitleCandidate(
        string root,
        string candidatePath,
        string committedPath,
        Guid mediaId,
        string nonce,
        SubtitleOutputMode mode,
        string language,
        string title,
        bool isDefault,
        bool isForced)
    {
        // Full paths let ValidateOwnership compare folder names directly.
        _root = Path.GetFullPath(root);
        CandidatePath = Path.GetFullPath(candidatePath);
        CommittedPath = Path.GetFullPath(committedPath);
        _mediaId = mediaId;
        _nonce = nonce;
        Mode = mode;
        Language = language;
        Title = title;
        IsDefault = isDefault;
        IsForced = isForced;
    }

    public string CandidatePath { get; }
    public string CommittedPath { get; }
    public SubtitleOutputMode Mode { get; }
    public string Language { get; }
    public string Title { get; }
    public bool IsDefault { get; }
    public bool IsForced { get; }
    public bool IsPending => Volatile.Read(ref _state) == 0;

    /// <summary>
    /// Publishes this candidate as the item's one committed subtitle file.
    /// </summary>
    public string Commit()
    {
        lock (_gate)
        {
            // Repeat commits return the same path; a commit after Dispose throws.
            if (_state == 1) return CommittedPath;
            if (_state != 0) throw new ObjectDisposedException(nameof(OwnedSubtitleCandidate));
            ValidateOwnership();
            if (!File.Exists(CandidatePath)) throw new FileNotFoundException("The prepared subtitle candidate no longer exists.", CandidatePath);
            if ((File.GetAttributes(CandidatePath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The prepared subtitle candidate cannot be a symbolic link.");
            // Overwrite replaces any file an earlier commit for the same media left behind.
            File.Move(CandidatePath, CommittedPath, overwrite: true);
            _state = 1;
            // The finalizer is suppressed, and Dispose is a no-op after a commit anyway.
            GC.SuppressFinalize(this);
            return CommittedPath;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose does nothing after a commit, so the published file is never deleted by it.
            if (_state != 0) return;
            try
            {
                ValidateOwnership();
                if (File.Exists(CandidatePath)) File.Delete(CandidatePath);
            }
            finally
            {
                // The state becomes disposed even when validation or deletion throws, so a failed
                // cleanup is not retried and the file may remain.
                _state = 2;
                GC.SuppressFinalize(this);
            }
        }
    }

    private void ValidateOwnership()
    {
        if (!Directory.Exists(_root)) throw new DirectoryNotFoundException("The subtitle work folder no longer exists.");
        if ((File.GetAttributes(_root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The subtitle work folder cannot be a symbolic link or junction.");
        // Both paths must sit directly in the root and not in a subfolder; names are compared
        // case-insensitively.
        bool sameDirectories =
            (Path.GetDirectoryName(CandidatePath) ?? string.Empty).Equals(_root, StringComparison.OrdinalIgnoreCase) &&
            (Path.GetDirectoryName(CommittedPath) ?? string.Empty).Equals(_root, StringComparison.OrdinalIgnoreCase);
        if (!sameDirectories ||
            !SubtitleWorkTransaction.IsOwnedCandidateName(_mediaId, _nonce, CandidatePath) ||
            !Path.GetFileName(CommittedPath).Equals($"{_mediaId:N}.ass", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The prepared subtitle candidate is outside its owned work folder.");
        }
    }

    ~OwnedSubtitleCandidate()
    {
        // Exceptions are swallowed because one thrown from a finalizer would end the process.
        try { Dispose(); }
        catch { }
    }
}
