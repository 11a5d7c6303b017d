/*
 * Plays an original video and its encoded sample side by side so the two can be compared. Both
 * players load when the window loads. Each time a player reports it has opened, the timeline
 * length is taken from the sample and both players are moved to their start points. Play, pause,
 * seek and a 120 ms timer drive both players together, with the original offset by the source
 * start. Closing stops the players and passes the sample folder to
 * MainWindow.TryDeleteSampleDirectory.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class SamplePreviewWindow : Window
{
    private readonly string _sourcePath;
    private readonly string _samplePath;
    private readonly string _sampleRoot;
    /// <summary>
    /// Point in the original that matches second zero of the sample; every seek adds it to the
    /// original's position.
    /// </summary>
    private readonly TimeSpan _sourceStart;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Timeline length in seconds. It stays 8 until the sample reports a duration, which is then
    /// clamped to 0.1–30.
    /// </summary>
    private double _duration = 8;
    private bool _isPlaying;
    /// <summary>
    /// Set while code moves the timeline itself, so Timeline_ValueChanged does not treat that move
    /// as a user seek.
    /// </summary>
    private bool _isSeeking;
    /// <summary>
    /// Counts MediaOpened events from both players; the ready message appears at two.
    /// </summary>
    private int _opened;

    public SamplePreviewWindow(string sourcePath, string samplePath, string sampleRoot, TimeSpan sourceStart)
    {
        _sourcePath = sourcePath;
        _samplePath = samplePath;
        _sampleRoot = sampleRoot;
        _sourceStart = sourceStart;
        InitializeComponent();
        ApplyLocalization();
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, Timer_Tick, Dispatcher);
    }

    public void ApplyLocalization()
    {
        LocalizationService.Current.Apply(this);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        OriginalMedia.Source = new Uri(_sourcePath);
        SampleMedia.Source = new Uri(_samplePath);
        OriginalMedia.Volume = 0;
        SampleMedia.Volume = 0.8;
        // Play followed by Pause starts loading each player while leaving it paused.
        OriginalMedia.Play();
        OriginalMedia.Pause();
        SampleMedia.Play();
        SampleMedia.Pause();
    }

    private void Media_MediaOpened(object sender, RoutedEventArgs e)
    {
        _opened++;
        if (SampleMedia.NaturalDuration.HasTimeSpan)
        {
            // For example, a 45 s sample gives 30 and a 0.05 s sample gives 0.1.
            _duration = Math.Clamp(SampleMedia.NaturalDuration.TimeSpan.TotalSeconds, 0.1, 30);
        }

        Timeline.Maximum = _duration;
        // This runs on every open event, so the player that opens second resets both positions
        // again.
        OriginalMedia.Position = _sourceStart;
        SampleMedia.Position = TimeSpan.Zero;
        UpdatePosition(0);
        if (_opened >= 2)
        {
            StatusText.Text = T("Synchronized preview ready");
        }
    }

    private void Media_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        StatusText.Text = T("One preview could not be played. The encoded sample file remains valid for inspection.");
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        TogglePlayback();
    }

    private void TogglePlayback()
    {
        if (_isPlaying)
        {
            OriginalMedia.Pause();
            SampleMedia.Pause();
            _timer.Stop();
            PlayPauseButton.Content = T("Play both");
            Controls.IconAssist.SetName(PlayPauseButton, "play");
        }
        else
        {
            // Starting within 0.05 s of the end first rewinds both players to zero, so the next
            // tick does not stop playback at once.
            if (Timeline.Value >= _duration - 0.05)
            {
                Seek(0);
            }

            OriginalMedia.Play();
            SampleMedia.Play();
            _timer.Start();
            PlayPauseButton.Content = T("Pause both");
            Controls.IconAssist.SetName(PlayPauseButton, "pause");
        }
        // The flip happens after the branch, so both branches test the old state.
        _isPlaying = !_isPlaying;
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        Seek(0);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Timeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isSeeking || !IsLoaded)
        {
            return;
        }
        Seek(e.NewValue);
    }

    private void Seek(double seconds)
    {
        seconds = Math.Clamp(seconds, 0, _duration);
        _isSeeking = true;
        // With a source start of 1:00 and a seek to 3.5 s, the original goes to 1:03.5 and the
        // sample to 0:03.5.
        OriginalMedia.Position = _sourceStart + TimeSpan.FromSeconds(seconds);
        SampleMedia.Position = TimeSpan.FromSeconds(seconds);
        Timeline.Value = seconds;
        UpdatePosition(seconds);
        _isSeeking = false;
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        if (!_isPlaying)
        {
            return;
        }

        // Only the sample's position is read; the original's position is not checked.
        var seconds = SampleMedia.Position.TotalSeconds;
        // Being within 0.03 s of the end counts as finished: both players pause and the timeline
        // snaps to the full duration.
        if (seconds >= _duration - 0.03)
        {
            OriginalMedia.Pause();
            SampleMedia.Pause();
            _timer.Stop();
            _isPlaying = false;
            PlayPauseButton.Content = T("Play both");
            Controls.IconAssist.SetName(PlayPauseButton, "play");
            seconds = _duration;
        }

        _isSeeking = true;
        Timeline.Value = seconds;
        UpdatePosition(seconds);
        _isSeeking = false;
    }

    private void UpdatePosition(double seconds)
    {
        // The mm:ss format has no hours; 75 s reads as 01:15.
        PositionText.Text = TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss") + " / " + TimeSpan.FromSeconds(_duration).ToString(@"mm\:ss");
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            TogglePlayback();
            e.Handled = true;
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        _timer.Stop();
        // Exceptions from stopping or closing the players are swallowed so the sample folder call
        // below still runs.
        try
        {
            OriginalMedia.Stop();
            OriginalMedia.Close();
            SampleMedia.Stop();
            SampleMedia.Close();
        }
        catch
        {
        }
        MainWindow.TryDeleteSampleDirectory(_sampleRoot);
    }

    private static string T(string value)
    {
        return LocalizationService.Current.Text(value);
    }
}
