/*
 * Plays one file in the Player element and keeps a position slider and a time text in step with
 * it. Playback starts on load. While playing, a 120 ms timer polls Player.Position and moves the
 * slider. Because moving the slider raises ValueChanged, which seeks, each move made by code sets
 * _isSeeking so that the change is not fed back into the player. The duration is only known after
 * MediaOpened. Closing stops the timer and the player.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FreeVideoConverter.Services;

namespace XamlMediaPlayer;

/// <summary>Plays one video file, e.g. an encoded sample, with play/pause and a position slider.</summary>
public partial class VideoPlayerDialog : Window
{
    private readonly string _path;
    private readonly DispatcherTimer _timer;
    private double _duration;
    private bool _isPlaying;
    private bool _isSeeking;

    public VideoPlayerDialog(string path, string? codec, string title)
    {
        _path = path;
        InitializeComponent();
        Title = title;
        InfoText.Text = string.IsNullOrWhiteSpace(codec) ? Path.GetFileName(path) : Path.GetFileName(path) + " · " + codec;
        LocalizationService.MarkLiveText(InfoText);
        LocalizationService.MarkLiveText(PositionText);
        LocalizationService.MarkLiveText(StatusText);
        LocalizationService.Current.Apply(this);
        // Created stopped. It runs only while playback is on, and TogglePlayback, MediaEnded and
        // MediaFailed stop it.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, Timer_Tick, Dispatcher);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The path is made absolute because a Uri built from a bare string needs an absolute path.
        Player.Source = new Uri(Path.GetFullPath(_path));
        Player.Play();
        _timer.Start();
        _isPlaying = true;
        UpdatePlayButton();
    }

    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Without a known time span, the duration is 0. The slider maximum is kept at no less than
        // 0.1 so that the slider still has a range.
        _duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        PositionSlider.Maximum = Math.Max(0.1, _duration);
        UpdatePosition(0);
    }

    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        Player.Pause();
        _timer.Stop();
        _isPlaying = false;
        UpdatePlayButton();
        // Shows the full duration as the final position, for example "00:42 / 00:42".
        UpdatePosition(_duration);
    }

    private void Player_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _timer.Stop();
        _isPlaying = false;
        UpdatePlayButton();
        // If the event carries no exception, the message ends with an empty reason.
        StatusText.Text = T("The sample could not be played: {0}", e.ErrorException?.Message ?? string.Empty);
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e) => TogglePlayback();

    private void TogglePlayback()
    {
        if (_isPlaying)
        {
            Player.Pause();
            _timer.Stop();
        }
        else
        {
            // A play pressed at, or within 50 ms of, the end restarts from 0. With a 10 s file
            // stopped at 9.97 s, playback seeks to 0 first.
            if (_duration > 0 && Player.Position.TotalSeconds >= _duration - 0.05) Seek(0);
            Player.Play();
            _timer.Start();
        }
        _isPlaying = !_isPlaying;
        UpdatePlayButton();
    }

    private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made by code under _isSeeking, and any change raised before the window has
        // loaded, do not seek.
        if (_isSeeking || !IsLoaded) return;
        Seek(e.NewValue);
    }

    private void Seek(double seconds)
    {
        _isSeeking = true;
        // Only the player's position is clamped to 0. The slider and the text get the raw value.
        Player.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        PositionSlider.Value = seconds;
        UpdatePosition(seconds);
        _isSeeking = false;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        double seconds = Player.Position.TotalSeconds;
        _isSeeking = true;
        // The player can report a position slightly beyond the duration, so the slider value is
        // capped at its maximum. The text still shows the raw position.
        PositionSlider.Value = Math.Min(seconds, PositionSlider.Maximum);
        _isSeeking = false;
        UpdatePosition(seconds);
    }

    private void UpdatePosition(double seconds)
    {
        PositionText.Text = FormatPosition(seconds) + " / " + FormatPosition(_duration);
    }

    /// <summary>
    /// Under an hour the time shows as mm:ss. From an hour up, whole hours are added in front: 3725
    /// s gives "1:02:05".
    /// </summary>
    private static string FormatPosition(double seconds) =>
        seconds >= 3600 ? $"{(int)(seconds / 3600)}:{TimeSpan.FromSeconds(seconds):mm\\:ss}" : TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss");

    private void UpdatePlayButton() => PlayPauseButton.Content = T(_isPlaying ? "Pause" : "Play");

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;
        // Space toggles playback anywhere in the window. Marking the event handled stops it from
        // also reaching the focused control.
        TogglePlayback();
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _timer.Stop();
        // Errors from stopping or closing the player are swallowed so the window still closes.
        try
        {
            Player.Stop();
            Player.Close();
        }
        catch
        {
        }
    }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
