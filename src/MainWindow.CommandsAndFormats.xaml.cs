/*
 * Declares the window's shared keyboard commands, a fixed catalog of conversion output targets
 * grouped into pages, and a handler that shows sample-encoding progress in the status bar. The
 * four commands are static, so every window shares the same command objects and their key
 * gestures. The catalog is an immutable list of four pages holding seven, seven, seven and six
 * entries. The progress handler pushes each update onto the window's dispatcher before it touches
 * any control.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class MainWindow
    {
    /// <summary>
    /// Each command is built once, when the type initializes, from a display name, a key and its
    /// modifiers.
    /// </summary>
    public static RoutedUICommand NewProjectCommand { get; } = CreateCommand("New project", Key.N, ModifierKeys.Control);
    /// <summary>
    /// Open project uses Ctrl+Shift+O so that plain Ctrl+O stays free for adding media.
    /// </summary>
    public static RoutedUICommand OpenProjectCommand { get; } = CreateCommand("Open project", Key.O, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand SaveProjectCommand { get; } = CreateCommand("Save project", Key.S, ModifierKeys.Control);
    /// <summary>
    /// Ctrl+O belongs to adding media; only the Shift modifier tells this gesture apart from
    /// opening a project.
    /// </summary>
    public static RoutedUICommand AddMediaCommand { get; } = CreateCommand("Add media", Key.O, ModifierKeys.Control);

    /// <summary>
    /// Each entry takes two label strings, a lowercase key such as "mp4-h264", a "#RRGGBB" colour
    /// string, a description and a media requirement. Only MP3, FLAC and WAV require audio; every
    /// other entry requires video. The "BLACK\nBERRY" label contains a line break.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<OutputTargetDefinition>> OutputPages { get; } =
    [
        [
            new("MP4 · H.264", "AVC", "mp4-h264", "#28B36E", "MP4 H.264 — best compatibility", OutputMediaRequirement.Video),
            new("MP4 · H.265", "HEVC", "mp4-hevc", "#4D75C9", "High-efficiency MP4", OutputMediaRequirement.Video),
            new("MKV", "H.264", "mkv-h264", "#7C65C9", "MKV H.264 flexible container", OutputMediaRequirement.Video),
            new("MOV", "H.264", "mov-h264", "#E98742", "MOV for editing and Apple workflows", OutputMediaRequirement.Video),
            new("WEBM", "VP9", "webm-vp9", "#19A3A0", "Open web video", OutputMediaRequirement.Video),
            new("MP3", "to MP3", "mp3", "#DF5268", "Extract MP3 audio", OutputMediaRequirement.Audio),
            new("GIF", "to GIF", "gif", "#F0A11D", "Animated GIF", OutputMediaRequirement.Video)
        ],
        [
            new("AV1", "MP4", "mp4-av1", "#6558B1", "Modern AV1 MP4", OutputMediaRequirement.Video),
            new("AVI", "to AVI", "avi-mpeg4", "#2F98D9", "AVI for legacy players", OutputMediaRequirement.Video),
            new("WMV", "to WMV", "wmv", "#567CB9", "Windows Media Video", OutputMediaRequirement.Video),
            new("MPEG", "to MPEG", "mpeg2", "#E28A32", "MPEG-2 program stream", OutputMediaRequirement.Video),
            new("FLAC", "to FLAC", "flac", "#3B8F7A", "Lossless audio", OutputMediaRequirement.Audio),
            new("WAV", "to WAV", "wav", "#607D8B", "Uncompressed audio", OutputMediaRequirement.Audio),
            new("3GP", "to 3GP", "3gp", "#4E9B8B", "Compact mobile-video format", OutputMediaRequirement.Video)
        ],
        [
            new("YOUTUBE", "YouTube", "youtube-ready", "#E53935", "YouTube-ready MP4 upload file", OutputMediaRequirement.Video),
            new("APPLE", "to Apple", "device-apple", "#6A7480", "iPhone, iPad and Apple TV MP4 profile", OutputMediaRequirement.Video),
            new("ANDROID", "to Android", "device-android", "#73B72C", "Android-compatible MP4 profile", OutputMediaRequirement.Video),
            new("SAMSUNG", "to Samsung", "device-samsung", "#347CC1", "Samsung TV and phone MP4 profile", OutputMediaRequirement.Video),
            new("SONY", "to Sony", "device-sony", "#5474B8", "Sony-compatible MP4 profile", OutputMediaRequirement.Video),
            new("XBOX", "to Xbox", "device-xbox", "#55A630", "Xbox-compatible MP4 profile", OutputMediaRequirement.Video),
            new("HTML5", "to HTML5", "html5-webm", "#E08A2D", "WebM file ready for an HTML5 video element", OutputMediaRequirement.Video)
        ],
        [
            new("DVD", "to DVD", "disc-dvd", "#E28A32", "Create a DVD-Video folder and ISO with an interactive menu", OutputMediaRequirement.Video),
            new("BLU-RAY", "to Blu-ray", "disc-bluray", "#347CC1", "Create a BDMV folder and UDF 2.50 ISO image", OutputMediaRequirement.Video),
            new("FLV", "to FLV", "flv", "#D95A3D", "Legacy Flash Video file", OutputMediaRequirement.Video),
            new("SWF", "to SWF", "swf", "#C54C38", "Legacy SWF video container", OutputMediaRequirement.Video),
            new("NOKIA", "to Nokia", "device-nokia", "#4BAE3A", "Compact Nokia mobile profile", OutputMediaRequirement.Video),
            new("BLACK\nBERRY", "to BlackBerry", "device-blackberry", "#263238", "Compact BlackBerry mobile profile", OutputMediaRequirement.Video)
        ]
    ];

    /// <summary>
    /// Progress events may arrive on a thread other than the UI thread, so the status text is never
    /// set directly here.
    /// </summary>
    private void OnSampleProgress(object sender, ConversionProgress progress)
    {
        // Dispatcher.Invoke blocks the caller until the text is updated on the UI thread. The "0"
        // format rounds the percent to a whole number, so 42.6 becomes "43".
        Dispatcher.Invoke(() => DetailStatusText.Text = T("Encoding sample — {0}%", progress.Percent.ToString("0")));
    }
}
}
