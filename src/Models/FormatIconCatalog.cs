/*
 * Maps a conversion preset id to the icon name and background colour shown for it. Lookups ignore
 * case, and a null or unknown id gets one shared fallback visual instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace FreeVideoConverter.Models
{
    /// <summary>
    /// BackgroundColor holds a "#RRGGBB" hex string.
    /// </summary>
    public sealed record FormatIconVisual(string IconName, string BackgroundColor);

    public static class FormatIconCatalog
    {
        /// <summary>
        /// Returned for every id missing from Profiles, including null.
        /// </summary>
        private static readonly FormatIconVisual Fallback = new("file-output", "#EDF4FA");

        /// <summary>
        /// OrdinalIgnoreCase makes "MP4-H264" and "mp4-h264" resolve to the same entry. The same
        /// record instances are returned on each call.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, FormatIconVisual> Profiles =
            new Dictionary<string, FormatIconVisual>(StringComparer.OrdinalIgnoreCase)
            {
                ["avi-mpeg4"] = new("film", "#EAF5FD"),
                ["wmv"] = new("monitor-play", "#EEF2FC"),
                ["disc-dvd"] = new("disc-3", "#FFF4E8"),
                ["mp4-h264"] = new("file-video-camera", "#E8F8F0"),
                ["mp3"] = new("music-2", "#FDEEF2"),
                ["mpeg2"] = new("clapperboard", "#FFF5E9"),
                ["3gp"] = new("smartphone", "#EAF7F4"),
                ["mkv-h264"] = new("layers", "#F2EEFC"),
                ["flv"] = new("flame", "#FFF0EA"),
                ["device-sony"] = new("camera", "#EEF2FC"),
                ["device-xbox"] = new("gamepad-2", "#F0F8E7"),
                ["device-samsung"] = new("tv-minimal-play", "#EBF3FD"),
                ["device-android"] = new("bot", "#F1F8E8"),
                ["device-apple"] = new("apple", "#EFF2F6"),
                ["disc-bluray"] = new("disc-2", "#EBF3FD"),
                ["swf"] = new("zap", "#FFF0EC"),
                ["html5-webm"] = new("code-xml", "#FFF4E6"),
                ["device-nokia"] = new("smartphone-nfc", "#EDF8EA"),
                ["device-blackberry"] = new("keyboard", "#EEF1F3"),
                ["youtube-ready"] = new("square-play", "#FFEEF0"),
                ["mp4-hevc"] = new("shrink", "#EDF2FD"),
                ["mp4-av1"] = new("cpu", "#F1EEFC"),
                ["webm-vp9"] = new("globe", "#E8F8F7"),
                ["mov-h264"] = new("video", "#FFF3E9"),
                ["gif"] = new("image-play", "#FFF7E3"),
                ["flac"] = new("audio-lines", "#EAF7F1"),
                ["wav"] = new("audio-waveform", "#ECF3F6")
            };

        /// <summary>
        /// The null check must come first, because Dictionary.TryGetValue throws
        /// ArgumentNullException on a null key. For example, "flac" gives ("audio-lines",
        /// "#EAF7F1") and "ogg" gives the fallback.
        /// </summary>
        public static FormatIconVisual Get(string? presetId) =>
            presetId is not null && Profiles.TryGetValue(presetId, out var visual) ? visual : Fallback;
    }
}
