/*
 * Checks and repairs chapter timelines against a media duration, where a duration of zero or less
 * means unknown and disables the end limit. TryValidateLinear looks only at included chapters and
 * returns the first problem as a user-facing message. MakeLinear processes every chapter, edits
 * the objects returned by Clone rather than the inputs, and returns a list ordered by start with
 * no overlaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Validates and normalizes user-authored chapter timelines.</summary>
public static class ChapterTimelineService
{
    /// <summary>
    /// Slack of 1 ms, used both for overlap detection and for treating two starts as equal.
    /// </summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(1);

    public static bool TryValidateLinear(IEnumerable<MediaChapter> chapters, TimeSpan duration, out string error)
    {
        // Sorting by start and then end lets each chapter be compared only with its predecessor.
        MediaChapter[] ordered = chapters.Where(chapter => chapter.IsIncluded)
            .OrderBy(chapter => chapter.Start).ThenBy(chapter => chapter.End).ToArray();
        for (int i = 0; i < ordered.Length; i++)
        {
            MediaChapter chapter = ordered[i];
            // The end may run up to 250 ms past the duration. With a 60 s duration, an end of 60.2
            // s passes and 60.3 s fails.
            if (chapter.Start < TimeSpan.Zero || chapter.End <= chapter.Start
                || (duration > TimeSpan.Zero && chapter.End > duration + TimeSpan.FromMilliseconds(250)))
            {
                error = "One or more chapters are outside the media duration.";
                return false;
            }
            // Touching chapters pass, as does an overlap of up to 1 ms, for example a previous end
            // of 10.000 s and a next start of 9.9995 s.
            if (i > 0 && chapter.Start < ordered[i - 1].End - Tolerance)
            {
                error = "Included chapters must form a non-overlapping timeline. Use Make linear or edit their start and end times.";
                return false;
            }
        }

        error = string.Empty;
        return true;
    }

    /// <summary>Clamps chapters to the media duration and removes overlaps between them.</summary>
    public static IReadOnlyList<MediaChapter> MakeLinear(IEnumerable<MediaChapter> chapters, TimeSpan duration)
    {
        TimeSpan limit = duration > TimeSpan.Zero ? duration : TimeSpan.MaxValue;
        var result = new List<MediaChapter>();
        // Excluded chapters take part here too, so they can trim or merge with included ones.
        foreach (MediaChapter source in chapters.OrderBy(chapter => chapter.Start).ThenBy(chapter => chapter.End))
        {
            MediaChapter chapter = source.Clone();
            // Negative starts become zero and ends past the limit are cut. With a 60 s duration, a
            // 70–80 s chapter becomes 70–60 s and is dropped by the next check.
            chapter.Start = chapter.Start < TimeSpan.Zero ? TimeSpan.Zero : chapter.Start;
            chapter.End = chapter.End > limit ? limit : chapter.End;
            if (chapter.End <= chapter.Start)
                continue;

            if (result.Count > 0 && (chapter.Start - result[^1].Start).Duration() <= Tolerance)
            {
                // Merge equal-start fragments by extending the previous chapter instead of
                // shortening it into a zero-length marker.
                MediaChapter previous = result[^1];
                // The merged chapter keeps the later end, is included if either part was, and
                // takes the second title only when its own is blank.
                previous.End = previous.End > chapter.End ? previous.End : chapter.End;
                previous.IsIncluded |= chapter.IsIncluded;
                if (string.IsNullOrWhiteSpace(previous.Title)) previous.Title = chapter.Title;
                continue;
            }
            // Example: a previous chapter of 0–100 s followed by a 10–20 s chapter leaves the
            // previous one as 0–10 s, and its 20–100 s span is not kept.
            while (result.Count > 0 && result[^1].End > chapter.Start)
            {
                // Trim the predecessor to this chapter's start; remove it if that makes it empty.
                result[^1].End = chapter.Start;
                if (result[^1].End <= result[^1].Start)
                {
                    result.RemoveAt(result.Count - 1);
                    continue;
                }
                break;
            }
            result.Add(chapter);
        }

        return result;
    }
}
