/*
 * A WPF dialog that takes a web address, asks OnlineFormatService for the source's formats and
 * lets the user pick a video format and an audio track before adding the source. Reading formats
 * runs asynchronously under the CancellationTokenSource held in _probeCancellation. Any edit of
 * the address or of the playlist box cancels that read and clears the current selection, so a late
 * result for an older address is dropped. ApplyMediaInfo fills the format list,
 * RebuildAudioChoices rebuilds the audio list for the chosen video, and UpdateSelection resolves
 * both choices and enables Add. After Add closes the dialog with a true result, the caller calls
 * BuildSourcesAsync to get one source, or the playlist sources built from the saved quality rules.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace FreeVideoConverter;

public partial class OnlineUrlDialog : Window
{
    private readonly OnlineFormatService _service = new();
    /// <summary>
    /// Non-null only while a read is running. UpdateReadFormatsGuidance treats it as the "probing"
    /// flag, and Analyze_Click compares it by reference to tell whether its own read is still the
    /// current one.
    /// </summary>
    private CancellationTokenSource _probeCancellation;
    private OnlineMediaInfo _media;
    private OnlineFormatInfo _selectedVideo;
    private OnlineFormatInfo _selectedAudio;
    /// <summary>
    /// Set while the code itself fills or changes checkboxes and combo boxes, so the change
    /// handlers ignore those events instead of rebuilding the lists halfway through.
    /// </summary>
    private bool _settingOptions;
    private bool _closed;
    /// <summary>
    /// Captured when Add is clicked, so BuildSourcesAsync works from what was submitted even if the
    /// fields change afterwards.
    /// </summary>
    private bool _submittedPlaylist;
    private string _submittedUrl;
    private OnlineSourceQualitySnapshot _submittedRules;

    private bool PlaylistRules => DownloadPlaylist;
    public string MediaUrl => OnlineMediaService.NormalizeUrl(UrlText.Text);
    public bool DownloadPlaylist => PlaylistCheck.IsChecked == true;
    public OnlineDownloadOptions DownloadOptions { get; private set; } = new();
    public OnlineInputSource Source { get; private set; }
    public OnlineMediaInfo SourceInfo => _media;
    public string SourceBuildWarning { get; private set; }

    /// <summary>
    /// A combo-box entry. Automatic marks a "best available" entry whose Format is null; Add_Click
    /// turns that into no fixed limit in the quality snapshot.
    /// </summary>
    private sealed record SourceChoice(
        string Label,
        OnlineFormatInfo Format,
        bool Automatic = false);

    private static string T(string text, params object[] values) => LocalizationService.Current.Text(text, values);

    public OnlineUrlDialog()
    {
        InitializeComponent();
        // Caps the window to the work-area height minus 40, but never lets the minimum fall below
        // 440. For example, a 700-pixel work area gives a limit of 660.
        MinHeight = System.Math.Min(MinHeight, System.Math.Max(440, SystemParameters.WorkArea.Height - 40));
        Height = System.Math.Min(Height, System.Math.Max(MinHeight, SystemParameters.WorkArea.Height - 40));
        // These text blocks are later set from code; they are registered with LocalizationService
        // before Apply runs over the window.
        foreach (var text in new[] { VideoTitleText, ProbeStatusText, SelectedVideoText, SelectedAudioText,
            SelectionHintText, PlaylistLimitText, ReadFormatsHintText })
            LocalizationService.MarkLiveText(text);
        LocalizationService.Current.Apply(this);
        PlaylistLimitText.Text = T("Playlists: up to {0} items. Each item becomes a separate queue entry.",
            100);
        UpdateReadFormatsGuidance();
        Loaded += (_, _) =>
        {
            try
            {
                // Prefills the address from the clipboard only when the field is empty and the
                // copied text is an http or https address. Otherwise the field is left unchanged.
                if (string.IsNullOrWhiteSpace(UrlText.Text) && Clipboard.ContainsText())
                {
                    var copiedUrl = OnlineMediaService.NormalizeUrl(Clipboard.GetText());
                    if (IsWebUrl(copiedUrl)) UrlText.Text = copiedUrl;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Clipboard can be temporarily locked by the operating system.
            }
            UrlText.Focus();
            UrlText.SelectAll();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _probeCancellation?.Cancel();
        };
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Unlike the prefill on load, Paste accepts any text without the web-address check.
            if (Clipboard.ContainsText())
                UrlText.Text = OnlineMediaService.NormalizeUrl(Clipboard.GetText());
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Clipboard can be temporarily locked by the operating system.
        }
        UrlText.Focus();
        UrlText.CaretIndex = UrlText.Text.Length;
    }

    private void Url_Changed(object sender, TextChangedEventArgs e)
    {
        // Skips events raised before the named controls exist during InitializeComponent, and
        // changes made by the code itself.
        if (OptionsPanel is null || _settingOptions) return;
        // Any edit invalidates the formats already read. The token is nulled so the guidance no
        // longer shows a read in progress.
        _probeCancellation?.Cancel();
        _probeCancellation = null;
        ClearFormatSelection();
        UpdateReadFormatsGuidance();
    }

    private void ClearFormatSelection()
    {
        _media = null;
        _selectedVideo = _selectedAudio = null;
        Source = null;
        _submittedRules = null;
        OptionsPanel.IsEnabled = false;
        AddButton.IsEnabled = false;
        SourceFormatCombo.ItemsSource = null;
        AudioCombo.ItemsSource = null;
        ProbeProgress.Visibility = Visibility.Collapsed;
        ProbeUpdateButton.Visibility = Visibility.Collapsed;
        SelectedVideoText.Text = SelectedAudioText.Text = SelectionHintText.Text = "";
        VideoTitleText.Text = T("Choose a video to see its available formats.");
        ProbeStatusText.Text = "";
    }

    private void UpdateReadFormatsGuidance()
    {
        if (ReadFormatsHint is null) return;
        // The Read formats button is highlighted and made the default only when the address is
        // valid and no formats have been read yet. It is disabled while a read runs.
        var fieldReady = IsWebUrl(MediaUrl);
        var probing = _probeCancellation is not null;
        var readFormatsNeeded = fieldReady && _media is null;
        AnalyzeButton.Style = readFormatsNeeded ? (Style)FindResource("PrimaryButton")
                                                : (Style)FindResource(typeof(Button));
        AnalyzeButton.IsEnabled = fieldReady && !probing;
        AnalyzeButton.IsDefault = readFormatsNeeded && !probing;
        // Add becomes the default button only when it is enabled and no read is in progress, so
        // Enter adds the source once formats are picked.
        AddButton.IsDefault = !probing && AddButton.IsEnabled;
        ReadFormatsHint.Visibility = readFormatsNeeded ? Visibility.Visible : Visibility.Collapsed;
        ReadFormatsHintText.Text = T(probing
            ? "Reading source information. No video is downloaded at this step."
            : "Next: click Read formats to choose the input quality.");
    }

    private void Playlist_Changed(object sender, RoutedEventArgs e)
    {
        // Formats are read separately for playlist mode, because Analyze_Click passes
        // DownloadPlaylist to the service. Toggling the box therefore discards the current list
        // the same way an address edit does.
        if (OptionsPanel is not null && !_settingOptions)
            Url_Changed(sender, new TextChangedEventArgs(TextBox.TextChangedEvent, UndoAction.None));
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        if (_closed) return;
        var url = MediaUrl;
        if (!IsWebUrl(url))
        {
            ProbeStatusText.Text = T("Enter a complete http:// or https:// video address.");
            return;
        }
        // If this changes the text, it raises Url_Changed, which already cancels and clears. The
        // lines below then set up the new read.
        UrlText.Text = url;
        _probeCancellation?.Cancel();
        ClearFormatSelection();
        // Disposed when the method exits. The finally block resets the field only if it still
        // points to this source.
        using var cancellation = new CancellationTokenSource();
        _probeCancellation = cancellation;
        AnalyzeButton.IsEnabled = false;
        ProbeProgress.Visibility = Visibility.Visible;
        ProbeUpdateButton.Visibility = Visibility.Collapsed;
        OptionsPanel.IsEnabled = false;
        AddButton.IsEnabled = false;
        ProbeStatusText.Text = T("Reading available formats…");
        UpdateReadFormatsGuidance();
        try
        {
            var media = await _service.GetAvailableFormatsAsync(url, DownloadPlaylist, cancellation.Token);
            // A result that arrives after cancellation is treated as cancelled.
            cancellation.Token.ThrowIfCancellationRequested();
            // Applies the result only if the window is open and this read is still current. A
            // newer read replaces _probeCancellation, so the older result is discarded.
            if (!_closed && ReferenceEquals(_probeCancellation, cancellation)) ApplyMediaInfo(media);
        }
        catch (OperationCanceledException)
        {
            // Dialog closed or a newer source was requested.
        }
        catch (System.Exception ex)
        {
            if (!_closed && ReferenceEquals(_probeCancellation, cancellation))
            {
                ProbeStatusText.Text = T("The format list could not be read. Try again or check the download tool for updates.")
                                       + "\n" + ex.Message;
                ProbeUpdateButton.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // A newer read owns the field and the progress bar, so an outdated read leaves them
            // alone.
            if (ReferenceEquals(_probeCancellation, cancellation))
            {
                _probeCancellation = null;
                if (!_closed)
                {
                    ProbeProgress.Visibility = Visibility.Collapsed;
                    UpdateReadFormatsGuidance();
                }
            }
        }
    }

    internal void ApplyMediaInfo(OnlineMediaInfo media)
    {
        // Keeps SourceFormatCombo's selection events from rebuilding the audio list while the
        // video list is being filled.
        _settingOptions = true;
        _media = media;
        VideoTitleText.Text = media.Title;
        // The duration is shown as hh:mm:ss; for example, 3725 seconds gives "01:02:05".
        ProbeStatusText.Text = (PlaylistRules ? T("Playlist preview: first video") + " · " : "")
                               + (media.DurationSeconds is null
                               ? "—" : System.TimeSpan.FromSeconds(media.DurationSeconds.Value).ToString(@"hh\:mm\:ss"));

        // Removes near-duplicates by grouping video formats on height, frame rate, codec family,
        // container and audio traits, and keeping the last format of each group. For example, two
        // video-only 1080p 30 fps formats with the same codec family and container are listed
        // once.
        var visual = media.Formats
            .Where(format => format.HasVideo)
            .GroupBy(format => (format.Height, format.Fps, Family: OnlineInputSelection.CodecFamily(format.VideoCodec),
                                format.Extension, format.HasAudio,
                                AudioFamily: format.HasAudio ? OnlineInputSelection.CodecFamily(format.AudioCodec) : "",
                                Language: format.HasAudio ? format.Language : null))
            .Select(group => group.Last())
            .ToHashSet();
        // Keeps the service's order for the remaining formats, then reverses it so later formats
        // appear first.
        var items = media.Formats
            .Where(visual.Contains)
            .Reverse()
            .Select(format => new SourceChoice(OnlineInputSelection.DescribeVideo(format) +
                                               (format.HasAudio ? " · " + T("Included in the video") : ""), format))
            .ToList();
        // The automatic entry has a null format and is selected by default. With no video formats
        // the list stays empty and nothing is selected.
        if (items.Count > 0) items.Insert(0, new SourceChoice(T("Best available quality"), null, true));
        SourceFormatCombo.ItemsSource = items;
        SourceFormatCombo.SelectedIndex = items.Count > 0 ? 0 : -1;

        // Audio-only is checked automatically when the source has no format with video.
        AudioOnlyCheck.IsChecked = !media.Formats.Any(format => format.HasVideo);
        OptionsPanel.IsEnabled = true;
        // Cleared before the call because RebuildAudioChoices sets and clears the flag itself.
        _settingOptions = false;
        RebuildAudioChoices(resetToBest: true);
    }

    private void Options_Changed(object sender, RoutedEventArgs e)
    {
        // Toggling audio-only resets the audio choice to best. A video-format change keeps the
        // audio choice by id where possible.
        if (!_settingOptions && _media is not null) RebuildAudioChoices(resetToBest: true);
    }

    private void SourceFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_settingOptions && _media is not null) RebuildAudioChoices(resetToBest: false);
    }

    private void Audio_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_settingOptions && _media is not null) UpdateSelection();
    }

    private void RebuildAudioChoices(bool resetToBest = false)
    {
        if (_media is null) return;
        _settingOptions = true;
        var audioOnly = AudioOnlyCheck.IsChecked == true;
        SourceFormatPanel.Visibility = audioOnly ? Visibility.Collapsed : Visibility.Visible;
        // The automatic entry has no format, so the last video format is used instead, which is
        // the one listed first in the combo.
        _selectedVideo = audioOnly
            ? null
            : (SourceFormatCombo.SelectedItem as SourceChoice)?.Format ??
              _media.Formats.LastOrDefault(format => format.HasVideo);
        var choices = new List<SourceChoice>();
        // The id of the audio format to reselect after the rebuild, unless a reset was requested.
        var previousId = resetToBest ? null : (AudioCombo.SelectedItem as SourceChoice)?.Format?.FormatId;

        // A video that carries its own audio gets one fixed entry, and the combo is disabled.
        if (!audioOnly && _selectedVideo?.HasAudio == true)
        {
            choices.Add(new SourceChoice(T("Included in the video") + " · " +
                OnlineInputSelection.DescribeAudio(_selectedVideo), _selectedVideo));
            AudioCombo.IsEnabled = false;
        }
        else
        {
            var audioTracks = _media.Formats.Where(format => format.HasAudio && !format.HasVideo).ToArray();
            // In audio-only mode with no separate audio tracks, formats that carry audio alongside
            // video are offered instead.
            if (audioOnly && audioTracks.Length == 0)
                audioTracks = _media.Formats.Where(format => format.HasAudio).ToArray();
            choices.AddRange(audioTracks.Reverse().Select(format => new SourceChoice(
                OnlineInputSelection.DescribeAudio(format), format)));
            // Puts the best-available entry first. If there are no tracks, a "No audio track"
            // placeholder with a null format is added, which leaves the combo disabled.
            if (choices.Count > 0) choices.Insert(0, new SourceChoice(T("Best available"), null, true));
            else choices.Add(new SourceChoice(T("No audio track"), null));
            AudioCombo.IsEnabled = choices.Any(choice => choice.Format is not null);
        }

        AudioCombo.ItemsSource = choices;
        // Reselects the previous track by id if it is still offered, otherwise the first entry.
        // choices always has at least one entry here, so index 0 exists.
        AudioCombo.SelectedItem = choices.FirstOrDefault(choice =>
            previousId is not null && choice.Format?.FormatId == previousId) ?? choices[0];
        _settingOptions = false;
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        if (_media is null) return;
        var audioOnly = AudioOnlyCheck.IsChecked == true;
        var videoChoice = SourceFormatCombo.SelectedItem as SourceChoice;
        // Resolves as audioOnly ? null : (chosen format ?? last video format), matching
        // RebuildAudioChoices.
        _selectedVideo = audioOnly ? null : videoChoice?.Format ??
            _media.Formats.LastOrDefault(format => format.HasVideo);
        var audioChoice = AudioCombo.SelectedItem as SourceChoice;
        // Separate audio is needed in audio-only mode or when the video has no audio. An automatic
        // or empty choice falls back to OnlineInputSelection.SelectAudio; otherwise the audio is
        // the video itself.
        _selectedAudio = audioOnly || _selectedVideo?.HasAudio != true
            ? audioChoice?.Format ?? OnlineInputSelection.SelectAudio(_media, _selectedVideo, audioOnly)
            : _selectedVideo;
        // Audio-only mode needs an audio format. Video mode needs only a video format, and its
        // audio may be absent.
        var ready = audioOnly ? _selectedAudio is not null : _selectedVideo is not null;
        AddButton.IsEnabled = ready;
        UpdateReadFormatsGuidance();
        if (!ready)
        {
            SelectedVideoText.Text = T(audioOnly ? "No compatible audio track is available."
                : "Select a source format to continue.");
            SelectedAudioText.Text = SelectionHintText.Text = "";
            return;
        }
        SelectedVideoText.Text = audioOnly
            ? (audioChoice?.Automatic == true ? T("Best available") + " · " : "") +
              OnlineInputSelection.DescribeAudio(_selectedAudio)
            : (videoChoice?.Automatic == true ? T("Best available quality") + " · " : "") +
              OnlineInputSelection.DescribeVideo(_selectedVideo);
        SelectedAudioText.Text = audioOnly ? T("Original audio format")
            : T("Audio: {0}", _selectedAudio is null ? T("No audio track")
              : (audioChoice?.Automatic == true ? T("Best available") + " · " : "") +
                OnlineInputSelection.DescribeAudio(_selectedAudio));
        // Picks one of three hints: a single source, a playlist using automatic quality, or a
        // playlist where the chosen formats act as a limit.
        SelectionHintText.Text = T(!PlaylistRules
            ? "The source is downloaded when Convert starts. Output settings are chosen in the main window."
            : videoChoice?.Automatic == true || (audioOnly && audioChoice?.Automatic == true)
            ? "Each playlist video uses its own best available quality."
            : "Playlist items choose their own available source formats within this quality limit.");
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_closed || _media is null) return;
        // Re-resolves the selection so the submitted values match the combos at the moment of the
        // click.
        UpdateSelection();
        if (!AddButton.IsEnabled) return;
        try
        {
            var audioOnly = AudioOnlyCheck.IsChecked == true;
            Source = OnlineInputSelection.CreateSource(_media, _selectedVideo, _selectedAudio, audioOnly);
            DownloadOptions = Source.DownloadOptions;
            _submittedPlaylist = PlaylistRules;
            _submittedUrl = MediaUrl;
            var videoChoice = SourceFormatCombo.SelectedItem as SourceChoice;
            var audioChoice = AudioCombo.SelectedItem as SourceChoice;
            // Automatic entries are submitted as null, so the snapshot sets no limit for that
            // property and each playlist item picks its own format.
            var submittedVideo = videoChoice?.Automatic == true ? null : videoChoice?.Format;
            var submittedAudio = audioChoice?.Automatic == true ? null : audioChoice?.Format;
            _submittedRules = new OnlineSourceQualitySnapshot(
                audioOnly,
                audioOnly ? null : submittedVideo?.Height,
                audioOnly ? null : submittedVideo?.Fps,
                submittedVideo is null ? null : OnlineInputSelection.CodecFamily(submittedVideo.VideoCodec),
                submittedVideo?.Extension,
                submittedAudio is null ? null : OnlineInputSelection.CodecFamily(submittedAudio.AudioCodec),
                submittedAudio?.Language);
            // Setting DialogResult closes the dialog. If CreateSource throws, the message is shown
            // and the dialog stays open.
            DialogResult = true;
        }
        catch (System.Exception ex)
        {
            ProbeStatusText.Text = ex.Message;
        }
    }

    public async Task<IReadOnlyList<OnlineInputSource>> BuildSourcesAsync(
        CancellationToken cancellationToken, IProgress<(int current, int total)> progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Source is null) throw new InvalidOperationException(T("Select a source format to continue."));
        SourceBuildWarning = null;
        // Outside playlist mode, the single source built on Add is returned.
        if (!_submittedPlaylist) return [Source];
        if (_submittedUrl is null || _submittedRules is null)
            throw new InvalidOperationException("The playlist input selection was not submitted.");
        // Playlist items are read again from the saved address and rules. Items that fail are
        // counted in UnavailableItems and reported through SourceBuildWarning instead of being
        // thrown.
        var result = await OnlineInputSelection.GetPlaylistSourcesAsync(
            _submittedUrl, _submittedRules, cancellationToken, progress, _service);
        cancellationToken.ThrowIfCancellationRequested();
        if (result.UnavailableItems > 0)
            SourceBuildWarning = T("{0} playlist item(s) could not be added. Available items were queued.",
                result.UnavailableItems);
        return result.Sources;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _probeCancellation?.Cancel();
        // Setting false closes the dialog; the Closed handler also cancels any read.
        DialogResult = false;
    }

    private void UpdateTool_Click(object sender, RoutedEventArgs e)
    {
        var updateWindow = new YtDlpUpdateWindow { Owner = this };
        updateWindow.ShowDialog();
        // After a successful update, the read is run again through the same handler.
        if (!_closed && updateWindow.Updated) Analyze_Click(sender, e);
    }

    private static bool IsWebUrl(string value)
        => System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri) &&
           (uri.Scheme is "http" or "https") && string.IsNullOrEmpty(uri.UserInfo);
}
