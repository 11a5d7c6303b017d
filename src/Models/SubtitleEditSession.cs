/*
 * Keeps a working subtitle document and applies each edit to it as a mutation that must pass
 * validation. Every successful edit pushes a snapshot of the previous state onto an undo stack and
 * clears the redo stack. An edit that fails, by throwing or by failing validation, is rolled back
 * to that snapshot.
 */
using System.IO;
using System.Linq;

namespace FreeVideoConverter.Models;

public sealed class SubtitleEditSession
{
    /// <summary>
    /// The stacks hold whole document snapshots; the top of _undo is the state before the latest
    /// change.
    /// </summary>
    private readonly Stack<SubtitleDocument> _undo = new();
    private readonly Stack<SubtitleDocument> _redo = new();

    /// <summary>
    /// The session edits what Clone returns, not the instance it was given.
    /// </summary>
    public SubtitleEditSession(SubtitleDocument document)
    {
        Document = document.Clone();
    }

    public SubtitleDocument Document { get; private set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// The snapshot is taken before the mutation. If the mutation or Validate throws, Document is
    /// restored to it, the exception propagates, and neither stack changes. After a success, redo
    /// is cleared because a new edit replaces the redo history.
    /// </summary>
    public void Apply(Action<SubtitleDocument> mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        var previous = Document.Clone();
        try
        {
            mutation(Document);
            SubtitleFileServiceValidation.Validate(Document);
        }
        catch
        {
            Document = previous;
            throw;
        }
        _undo.Push(previous);
        _redo.Clear();
    }

    public void OffsetAll(TimeSpan offset)
    {
        Apply(document =>
        {
            foreach (var cue in document.Cues)
            {
                var duration = cue.End - cue.Start;
                // The start is clamped at zero and the duration is kept. With an offset of -5s, a
                // cue at 2s–4s becomes 0s–2s.
                cue.Start = cue.Start + offset < TimeSpan.Zero ? TimeSpan.Zero : cue.Start + offset;
                cue.End = cue.Start + duration;
            }
        });
    }

    public void UpdateCue(Guid id, TimeSpan start, TimeSpan end, string text)
    {
        Apply(document =>
        {
            var cue = document.Cues.FirstOrDefault(candidate => candidate.Id == id)
                ?? throw new KeyNotFoundException("The subtitle cue no longer exists.");
            cue.Start = start;
            cue.End = end;
            cue.Text = text ?? string.Empty;
        });
    }

    public void AddCue(SubtitleCue cue)
    {
        Apply(document =>
        {
            document.Cues.Add(cue.Clone());
            // Sorting keeps cues ordered by start time, then by end time.
            Sort(document);
        });
    }

    public void DeleteCue(Guid id)
    {
        Apply(document =>
        {
            var cue = document.Cues.FirstOrDefault(candidate => candidate.Id == id)
                ?? throw new KeyNotFoundException("The subtitle cue no longer exists.");
            document.Cues.Remove(cue);
        });
    }

    public void SetStyle(SubtitleStyle style)
    {
        Apply(document => document.Style = style.Normalize());
    }

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        // The current state is saved to redo before being replaced, so Redo can return to it.
        _redo.Push(Document.Clone());
        Document = _undo.Pop();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _undo.Push(Document.Clone());
        Document = _redo.Pop();
        return true;
    }

    private static void Sort(SubtitleDocument document)
    {
        // The cue list is rebuilt in sorted order from clones of each cue.
        var ordered = document.Cues
            .OrderBy(cue => cue.Start)
            .ThenBy(cue => cue.End)
            .Select(cue => cue.Clone())
            .ToArray();
        document.Cues.Clear();
        foreach (var cue in ordered) document.Cues.Add(cue);
    }
}

internal static class SubtitleFileServiceValidation
{
    /// <summary>
    /// Throws InvalidDataException when there are more than 100,000 cues, when a cue starts before
    /// zero or does not end after its start, when its text exceeds 64,000 characters, or when its
    /// text contains a null character. Apply calls it, so any of these rolls the edit back.
    /// </summary>
    public static void Validate(SubtitleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Cues.Count > 100_000)
            throw new InvalidDataException("A subtitle file cannot contain more than 100,000 cues.");
        foreach (var cue in document.Cues)
        {
            if (cue.Start < TimeSpan.Zero || cue.End <= cue.Start)
                throw new InvalidDataException("Every subtitle cue must have a non-negative start and an end after its start.");
            if (cue.Text.Length > 64_000)
                throw new InvalidDataException("A subtitle cue is too long.");
            if (cue.Text.IndexOf('\0') >= 0)
                throw new InvalidDataException("Subtitle text contains an unsupported null character.");
        }
        document.Style.Normalize();
    }
}
