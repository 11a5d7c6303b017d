/*
 * Watches an input folder for media files, waits until each file stops changing, then converts
 * them one at a time with the chosen preset into an output folder. Watcher events and an optional
 * scan of files already present are marshalled to the UI thread and go through QueuePath, which
 * records each candidate in a pending map. A two-second timer checks those entries for stability
 * and passes at most one per tick to ConvertPathAsync. Files converted successfully are remembered
 * by path, size and write time so they are skipped later, and that set is saved to a JSON file
 * together with the two folders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Snapshot of a pending file: the size and write time last seen, and when they were first seen
/// unchanged. ScanTimer_Tick replaces the snapshot whenever either value differs, which restarts
/// the stability clock.
/// </summary>
internal sealed class WatchPendingFile(long length, DateTimeOffset lastWriteUtc, DateTimeOffset unchangedSince)
{
    public long Length { get; } = length;
    public DateTimeOffset LastWriteUtc { get; } = lastWriteUtc;
    public DateTimeOffset UnchangedSince { get; } = unchangedSince;
}

public partial class WatchFolderWindow : Window
{
    /// <summary>
    /// Created disabled; Start_Click starts it and StopAutomation stops it, so scans run only while
    /// watching.
    /// </summary>
    private readonly DispatcherTimer _scanTimer;
    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set only while ConvertPathAsync runs, so StopAutomation can call CancelActive on the running
    /// conversion as well as cancelling the token.
    /// </summary>
    private ConversionService? _activeService;
    private bool _running;
    private bool _paused;
    /// <summary>
    /// True while a conversion is in flight; ScanTimer_Tick returns early, so conversions never
    /// overlap even though the async tick yields.
    /// </summary>
    private bool _processing;
    private string? _currentPath;
    private readonly FfmpegLocator _locator = new();
    /// <summary>
    /// Files waiting to become stable, keyed by full path and compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, WatchPendingFile> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Identity strings of converted files; a source later rewritten with a different size or write
    /// time gets a new identity and is converted again.
    /// </summary>
    private readonly HashSet<string> _processed = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<WatchFolderRow> Rows { get; } = new();

    public WatchFolderWindow()
    {
        InitializeComponent();
        DataContext = this;
        PresetCombo.ItemsSource = PresetCatalog.All.Where(preset => !preset.IsRemux).ToArray();
        PresetCombo.SelectedItem = PresetCatalog.All.First(preset => preset.Id == "mp4-h264");
        var settings = new AppSettingsService().Load();
        OutputFolderText.Text = settings.OutputDirectory;
        // Runs after the settings folder is set, so a saved output folder overrides it, while a
        // null saved value keeps the settings value.
        LoadState();
        _scanTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, ScanTimer_Tick, Dispatcher) { IsEnabled = false };
        LocalizationService.Current.Apply(this);
        ApplyColumnLocalization();
        LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
    }

    private void BrowseInput_Click(object sender, RoutedEventArgs e) => BrowseFolder(InputFolderText, T("Choose input folder"));
    private void BrowseOutput_Click(object sender, RoutedEventArgs e) => BrowseFolder(OutputFolderText, T("Choose output folder"));

    private void BrowseFolder(System.Windows.Controls.TextBox target, string title)
    {
        // Falls back to the user's Videos folder when the text box does not hold an existing
        // directory.
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = Directory.Exists(target.Text) ? target.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            target.Text = dialog.FolderName;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty or invalid path throws here and is shown by the catch as a warning, leaving
            // automation stopped.
            var input = Path.GetFullPath(InputFolderText.Text.Trim());
            var output = Path.GetFullPath(OutputFolderText.Text.Trim());
            if (!Directory.Exists(input))
                throw new DirectoryNotFoundException(T("The input folder does not exist."));
            Directory.CreateDirectory(output);

            _cancellation = new CancellationTokenSource();
            _watcher = new FileSystemWatcher(input) { IncludeSubdirectories = SubfoldersCheck.IsChecked == true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite, EnableRaisingEvents = true };
            // On a watcher error, events may have been lost, so the whole folder is enumerated
            // again on the UI thread.
            _watcher.Created += Watcher_Changed; _watcher.Changed += Watcher_Changed; _watcher.Renamed += Watcher_Renamed; _watcher.Error += (_, _) => Dispatcher.BeginInvoke(QueueExistingFiles);
            // _running must be true before QueueExistingFiles, which returns at once otherwise.
            _running = true; _paused = false; _scanTimer.Start(); if (ExistingCheck.IsChecked == true) QueueExistingFiles();
            StartButton.IsEnabled = false; StopButton.IsEnabled = true; PauseButton.IsEnabled = true;
            InputFolderText.IsEnabled = OutputFolderText.IsEnabled = PresetCombo.IsEnabled = false;
            StateText.Text = T("Watching for stable media files"); UpdateSummary();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Watch folder automation"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Watcher events arrive on worker threads; marshalling keeps every access to _pending, Rows
    /// and the controls on the UI thread.
    /// </summary>
    private void Watcher_Changed(object sender, FileSystemEventArgs e) => Dispatcher.BeginInvoke(() => QueuePath(e.FullPath));
    private void Watcher_Renamed(object sender, RenamedEventArgs e) => Dispatcher.BeginInvoke(() => QueuePath(e.FullPath));

    private void QueueExistingFiles()
    {
        if (!_running || _watcher is null) return;
        try
        {
            // AttributesToSkip = 0 includes hidden and system files, which enumeration skips by
            // default; inaccessible directories are skipped instead of throwing.
            var option = new EnumerationOptions { RecurseSubdirectories = _watcher.IncludeSubdirectories, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (var path in Directory.EnumerateFiles(_watcher.Path, "*", option)) QueuePath(path);
        }
        catch { }
    }

    private void QueuePath(string path)
    {
        if (!_running || !MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(path))) return;
        // The output folder gets exactly one trailing separator, so "C:\Out" becomes "C:\Out\" and
        // the prefix test matches "C:\Out\a.mp4" but not "C:\Out2\a.mp4"; this stops converted
        // outputs inside a watched tree from being queued again.
        var output = Path.GetFullPath(OutputFolderText.Text.Trim()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // Paths already pending or currently converting are ignored, so repeated Changed events do
        // not reset their snapshot.
        if (full.StartsWith(output, StringComparison.OrdinalIgnoreCase) || _pending.ContainsKey(full) || string.Equals(_currentPath, full, StringComparison.OrdinalIgnoreCase)) return;
        // The stability clock starts now. Files whose identity is already processed are skipped,
        // and any I/O failure drops the event silently.
        try { var info = new FileInfo(full); if (!info.Exists || _processed.Contains(Identity(info))) return; _pending[full] = new(info.Length, info.LastWriteTimeUtc, DateTimeOffset.UtcNow); AddOrUpdateRow(full, T("Waiting for file copy to finish")); UpdateSummary(); } catch { }
    }

    private async void ScanTimer_Tick(object? sender, EventArgs e)
    {
        // ConvertPathAsync sets _processing before its first await, so ticks that fire during a
        // conversion return here.
        if (!_running || _paused || _processing) return;
        // The stability window comes from the selected item's Tag; a missing or non-numeric tag
        // means 10 seconds.
        var stableSecondsTag = (StableSecondsCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(); if (!int.TryParse(stableSecondsTag, out var seconds)) seconds = 10;
        // Iterates a copy because the loop removes and replaces entries.
        foreach (var pending in _pending.ToArray())
        {
            try
            {
                var info = new FileInfo(pending.Key); if (!info.Exists) { _pending.Remove(pending.Key); continue; }
                if (info.Length != pending.Value.Length || info.LastWriteTimeUtc != pending.Value.LastWriteUtc) { _pending[pending.Key] = new(info.Length, info.LastWriteTimeUtc, DateTimeOffset.UtcNow); continue; }
                // With 10 seconds and a file unchanged since t=0, a tick at t=8 skips it and the
                // first tick at or after t=10 goes on.
                if ((DateTimeOffset.UtcNow - pending.Value.UnchangedSince).TotalSeconds < seconds) continue;
                // Opening with FileShare.Read throws IOException while another process still has
                // the file open for writing; the catch leaves it pending for a later tick.
                using (new FileStream(pending.Key, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                _pending.Remove(pending.Key);
                await ConvertPathAsync(pending.Key, _cancellation?.Token ?? CancellationToken.None);
                // Only one file converts per tick; the rest wait for later ticks.
                break;
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        UpdateSummary();
    }

    private async Task ConvertPathAsync(string path, CancellationToken token)
    {
        // Flags are set before any await so ticks and QueuePath treat this path as busy.
        _processing = true; _currentPath = path; var row = AddOrUpdateRow(path, T("Analyzing"));
        try
        {
            var item = await new MediaProbeService(_locator).ProbeAsync(path, token);
            var preset = PresetCombo.SelectedItem as ConversionPreset ?? PresetCatalog.All.First(value => value.Id == "mp4-h264");
            // Output folder is used as typed; quality and audio bitrate are the preset defaults,
            // and hardware acceleration, metadata and all tracks are always requested.
            var settings = new ConversionSettings { Preset = preset, OutputDirectory = OutputFolderText.Text, Quality = preset.DefaultQuality, AudioBitrate = preset.DefaultAudioBitrate, UseHardwareAcceleration = true, PreserveMetadata = true, PreserveAllTracks = true };
            var caps = await new HardwareEncoderService(_locator).DetectAsync(token);
            // Progress events are marshalled to the dispatcher before they touch the row.
            _activeService = new ConversionService(_locator); _activeService.ProgressChanged += (_, progress) => Dispatcher.BeginInvoke(() => { row.Progress = progress.Percent; row.Status = T(progress.Message); });
            row.Status = T("Converting");
            var result = (await _activeService.ConvertBatchAsync([item], settings, caps, token))[0];
            row.Progress = result.Success ? 100 : 0; row.OutputPath = result.OutputPath; row.Error = result.Error; row.Status = T(result.Success ? "Completed" : "Failed");
            // Identity is read from the source after conversion, so a source changed meanwhile is
            // recorded under its new size and time; state is saved after every success.
            if (result.Success) { var info = new FileInfo(path); _processed.Add(Identity(info)); SaveState(); }
        }
        catch (OperationCanceledException) { row.Status = T("Cancelled"); }
        catch (Exception ex) { row.Status = T("Failed"); row.Error = ex.Message; }
        finally { _activeService = null; _currentPath = null; _processing = false; UpdateSummary(); }
    }

    /// <summary>
    /// Pause only keeps the timer from starting new conversions; the current one finishes and new
    /// files are still queued.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e) { _paused = !_paused; PauseButton.Content = T(_paused ? "Resume" : "Pause"); FreeVideoConverter.Controls.IconAssist.SetName(PauseButton, _paused ? "play" : "pause"); StateText.Text = T(_paused ? "Paused; the current conversion can finish" : "Watching for stable media files"); }
    private void Stop_Click(object sender, RoutedEventArgs e) => StopAutomation();

    private void StopAutomation()
    {
        // _running is cleared first so dispatcher callbacks already queued are ignored. _pending
        // is not cleared, so waiting files are checked again after the next Start.
        _running = false; _scanTimer.Stop(); _watcher?.Dispose(); _watcher = null;
        // The token is cancelled and the active service told to stop before the source is
        // disposed.
        _cancellation?.Cancel(); _activeService?.CancelActive(); _cancellation?.Dispose(); _cancellation = null;
        StartButton.IsEnabled = true; StopButton.IsEnabled = false; PauseButton.IsEnabled = false;
        InputFolderText.IsEnabled = OutputFolderText.IsEnabled = PresetCombo.IsEnabled = true; StateText.Text = T("Stopped");
    }

    private void RetrySelected_Click(object sender, RoutedEventArgs e)
    {
        // Retry drops the identity and any pending entry so QueuePath adds a fresh snapshot;
        // QueuePath does nothing while stopped or while this path is converting.
        if (ActivityGrid.SelectedItem is not WatchFolderRow row || !File.Exists(row.FilePath)) return;
        row.Error = null; row.Progress = 0; _pending.Remove(row.FilePath);
        try { _processed.Remove(Identity(new FileInfo(row.FilePath))); } catch { }
        QueuePath(row.FilePath);
    }

    private void OpenSelectedOutput_Click(object sender, RoutedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is WatchFolderRow row && row.OutputPath is not null && File.Exists(row.OutputPath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.OutputPath) { UseShellExecute = true });
    }

    private WatchFolderRow AddOrUpdateRow(string path, string status)
    {
        var row = Rows.FirstOrDefault(value => value.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        // Newest rows go to the top, and the list is capped at 500 by removing from the bottom.
        if (row is null) { row = new(path); Rows.Insert(0, row); while (Rows.Count > 500) Rows.RemoveAt(Rows.Count - 1); }
        row.Status = status; return row;
    }

    private void UpdateSummary() => SummaryText.Text = T("{0} waiting · {1} activity item(s)", _pending.Count, Rows.Count);
    /// <summary>
    /// For a 2048-byte file the result is its full path, then "|2048|", then the write-time ticks.
    /// </summary>
    private static string Identity(FileInfo info) => $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
    private static string StatePath => AppDataPaths.UnderProduct("watch-folder-state.json");

    private void LoadState()
    {
        try
        {
            if (!File.Exists(StatePath)) return;
            var state = System.Text.Json.JsonSerializer.Deserialize<WatchFolderState>(File.ReadAllText(StatePath));
            if (state is null) return;
            InputFolderText.Text = state.InputFolder ?? ""; OutputFolderText.Text = state.OutputFolder ?? OutputFolderText.Text;
            // At most 10,000 identities are loaded; any read or parse failure leaves the defaults
            // in place.
            foreach (var identity in state.ProcessedIdentities.TakeLast(10000)) _processed.Add(identity);
        }
        catch { }
    }

    private void SaveState()
    {
        try
        {
            var state = new WatchFolderState { InputFolder = InputFolderText.Text, OutputFolder = OutputFolderText.Text, ProcessedIdentities = _processed.TakeLast(10000).ToList() };
            var temp = StatePath + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // Writing to a temp file and then moving it over the state file avoids leaving a
            // partly written state file; all failures are ignored.
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(state));
            File.Move(temp, StatePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Language changes may arrive off the UI thread, so text is reapplied through the dispatcher.
    /// </summary>
    private void LocalizationService_LanguageChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() => { LocalizationService.Current.Apply(this); ApplyColumnLocalization(); UpdateSummary(); });

    private void ApplyColumnLocalization()
    {
        FileColumn.Header = T("File");
        StatusColumn.Header = T("Status");
        ProgressColumn.Header = T("Progress");
        OutputColumn.Header = T("Output");
        ErrorColumn.Header = T("Error");
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While running, answering anything but Yes cancels the close and leaves automation
        // running.
        if (_running && MessageBox.Show(this, T("Stop folder automation and close this window?"), T("Watch folder automation"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { e.Cancel = true; return; }
        // Unsubscribing from the shared localization service stops it from keeping a reference to
        // this closed window.
        LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
        StopAutomation();
        SaveState();
    }

    private static string T(string english, params object[] values) => LocalizationService.Current.Text(english, values);
}
