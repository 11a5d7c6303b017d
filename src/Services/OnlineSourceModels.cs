/*
 * Immutable records that carry online-source data: a quality request with an audio-only flag and
 * optional limits and preferences, a playlist's URLs with an unavailable-item count, and built
 * input sources with item counts.
 */
using System.Collections.Generic;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed record OnlineSourceQualitySnapshot(
    bool AudioOnly,
    int? MaximumHeight = null,
    double? MaximumFps = null,
    string? PreferredVideoCodec = null,
    string? PreferredExtension = null,
    string? PreferredAudioCodec = null,
    string? PreferredAudioLanguage = null);

public sealed record OnlinePlaylistItems(IReadOnlyList<string> Urls, int UnavailableItems);

public sealed record OnlineSourceBuildResult(
    IReadOnlyList<OnlineInputSource> Sources,
    int UnavailableItems,
    int TotalItems);
