/*
 * Tests for ChapterTimelineService. MakeLinear turns an unordered, overlapping or out-of-range
 * chapter list into one linear timeline within a duration, and TryValidateLinear accepts such a
 * list or rejects it with an error text.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class ChapterTimelineServiceTests
{
    /// <summary>
    /// Builds a chapter from seconds. Chapters are included unless stated otherwise.
    /// </summary>
    private static MediaChapter Chapter(string title, double start, double end, bool included = true) =>
        new() { Title = title, Start = TimeSpan.FromSeconds(start), End = TimeSpan.FromSeconds(end), IsIncluded = included };

    [Fact]
    public void MakeLinear_ClampsTrimsOverlapsAndMergesEqualStarts()
    {
        // With a 60 s duration, "Intro" starts at -2 and is clamped to 0, then trimmed to end at
        // 10, where the next chapter starts. The untitled chapter and "Same start" both start at
        // 10 and merge into a single chapter titled "Same start" that ends at 30. "Past the end"
        // is cut from 90 down to 60. "Empty" starts at 70, past the end, and is dropped.
        var chapters = new[]
        {
            Chapter("Intro", -2, 12),
            Chapter("", 10, 30),
            Chapter("Same start", 10, 20, included: false),
            Chapter("Past the end", 55, 90),
            Chapter("Empty", 70, 80)
        };

        var linear = ChapterTimelineService.MakeLinear(chapters, TimeSpan.FromSeconds(60));

        Assert.Equal(["Intro", "Same start", "Past the end"], linear.Select(chapter => chapter.Title));
        Assert.Equal([0d, 10, 55], linear.Select(chapter => chapter.Start.TotalSeconds));
        Assert.Equal([10d, 30, 60], linear.Select(chapter => chapter.End.TotalSeconds));
        Assert.True(ChapterTimelineService.TryValidateLinear(linear, TimeSpan.FromSeconds(60), out var error));
        Assert.Equal(string.Empty, error);
        // MakeLinear returns new chapters and leaves the input's start at -2.
        Assert.Equal(-2, chapters[0].Start.TotalSeconds);
    }

    [Fact]
    public void TryValidateLinear_RejectsOverlapsAndChaptersOutsideTheDuration()
    {
        var overlapping = new[] { Chapter("A", 0, 20), Chapter("B", 10, 30) };
        Assert.False(ChapterTimelineService.TryValidateLinear(overlapping, TimeSpan.FromSeconds(60), out var error));
        Assert.Contains("non-overlapping", error);

        // Once B is excluded, it no longer counts as an overlap, and the list validates.
        overlapping[1].IsIncluded = false;
        Assert.True(ChapterTimelineService.TryValidateLinear(overlapping, TimeSpan.FromSeconds(60), out _));

        // An end of 61 s lies outside the 60 s duration. The next case is a chapter of zero
        // length, which is also refused.
        Assert.False(ChapterTimelineService.TryValidateLinear([Chapter("Late", 50, 61)], TimeSpan.FromSeconds(60), out error));
        Assert.Contains("outside the media duration", error);
        Assert.False(ChapterTimelineService.TryValidateLinear([Chapter("Empty", 5, 5)], TimeSpan.FromSeconds(60), out _));
    }
}
