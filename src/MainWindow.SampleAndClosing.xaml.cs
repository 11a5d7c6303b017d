/*
 * Builds short encoded previews of the selected queue item, pauses the queue between jobs until
 * resumed, and shuts the main window down in two passes. The sample path checks the item and
 * preset, encodes up to eight seconds into a fresh cache folder through ConversionService, and
 * opens a comparison window. It shares _isConverting and _conversionCancellation with the queue
 * workflow, so closing the window also cancels it. Closing first cancels the close, stops running
 * work and awaits cleanup, then calls Close again so the second pass goes through. A module
 * initializer attaches a Loaded handler to every MainWindow that publishes command accelerators.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// Main workflow shell.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Ignored while any conversion runs, because this method reuses the same busy flags and
    /// cancellation source as the queue.
    /// </summary>
    private async void PreviewOutputSample_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting)
        {
            return;
        }

        // With nothing selected, the first queue item is used.
        var item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
        if (item is null || !item.HasVideo)
        {
            MessageBox.Show(this, T("Select a video item to preview."), T("Output sample preview"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!item.CanEditSource)
        {
            ShowPendingOnlineInputMessage();
            return;
        }

        var preset = PresetCombo.SelectedItem as ConversionPreset;
        // Remux presets and the preset with id "gif" are refused along with audio-only ones.
        if (preset is null || !preset.SupportsVideo || preset.IsRemux || preset.Id == "gif")
        {
            MessageBox.Show(this, T("Choose an encoded video preset to create a sample."), T("Output sample preview"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A GUID in "N" format gives each sample its own folder, so earlier samples are never
        // overwritten.
        var sampleDirectory = AppDataPaths.UnderProduct("Cache", "Samples", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sampleDirectory);

        // The first segment wins over trim points, and trim points win over the full range.
        // Example: start 10s and end 30s give a sampleEnd of 18s. An end of 12s gives 12s. An end
        // at or before the start gives start plus 8s.
        var start = item.Segments.FirstOrDefault()?.Start ?? item.TrimStart ?? TimeSpan.Zero;
        var end = item.Segments.FirstOrDefault()?.End ?? item.TrimEnd ?? item.Duration;
        var sampleEnd = end > start
            ? TimeSpan.FromSeconds(Math.Min(end.TotalSeconds, start.TotalSeconds + 8))
            : start + TimeSpan.FromSeconds(8);

        var sampleItem = item.CreateSegmentVariant(new MediaSegment
        {
            Name = "Preview sample",
            Start = start,
            End = sampleEnd
        });

        var settings = CreateCurrentSettings(preset, sampleDirectory, false);
        settings = FfmpegCommandBuilder.CreateSampleSettings(settings);

        _isConverting = true;
        _isJoinConversion = true;
        ToggleEditing(false);
        // Linked to _lifetime, so closing the window cancels a running sample.
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OverallStatusText.Text = T("Creating an 8-second output sample…");
        DetailStatusText.Text = T("The sample uses the selected preset, filters and track choices.");

        try
        {
            var service = new ConversionService(_locator);
            // Progress is marshalled to the UI thread through Dispatcher.Invoke before the status
            // text is touched.
            service.ProgressChanged += (_, progress) =>
                Dispatcher.Invoke(() => DetailStatusText.Text = T("Encoding sample — {0}%", progress.Percent.ToString("0")));

            var results = await service.ConvertBatchAsync([sampleItem], settings, _hardware, _conversionCancellation.Token);
            // Single throws unless exactly one result comes back, and the general catch reports
            // that as a failure.
            var result = results.Single();
            if (!result.Success || string.IsNullOrWhiteSpace(result.OutputPath))
            {
                throw new InvalidOperationException(result.Error ?? T("The output sample could not be created."));
            }

            OverallStatusText.Text = T("Output sample ready");
            DetailStatusText.Text = T("Compare the source and encoded result before converting the queue.");
            // On success the folder is handed to the preview window rather than deleted here.
            new SamplePreviewWindow(item.FilePath, result.OutputPath, sampleDirectory, start) { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Sample preview cancelled");
            DetailStatusText.Text = T("No queue output was changed.");
            TryDeleteSampleDirectory(sampleDirectory);
        }
        catch (Exception ex)
        {
            OverallStatusText.Text = T("Sample preview failed");
            DetailStatusText.Text = ex.Message;
            TryDeleteSampleDirectory(sampleDirectory);
        }
        finally
        {
            // Flags and editing are restored whatever the outcome, so the queue can start again.
            _isConverting = false;
            _isJoinConversion = false;
            _conversionCancellation?.Dispose();
            _conversionCancellation = null;
            ToggleEditing(true);
        }
    }

    /// <summary>
    /// Returns at once unless a pause was requested. Otherwise it waits until _resumeQueueSignal is
    /// completed elsewhere or the token is cancelled.
    /// </summary>
    private async Task WaitIfQueuePausedAsync(CancellationToken cancellationToken)
    {
        if (!_pauseAfterCurrent)
        {
            return;
        }

        OverallStatusText.Text = T("Queue paused after the current file");
        DetailStatusText.Text = T("Choose Resume queue to continue with the next job.");
        // RunContinuationsAsynchronously stops the code that completes the signal from running the
        // queue continuation inline.
        _resumeQueueSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // On cancellation the task is cancelled, so the await throws OperationCanceledException to
        // the queue loop.
        using var registration = cancellationToken.Register(() => _resumeQueueSignal.TrySetCanceled(cancellationToken));
        await _resumeQueueSignal.Task;
        _resumeQueueSignal = null;
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeHandshakeComplete)
        {
            return;
        }

        // Further close attempts made while cleanup runs are refused.
        if (_closeHandshakeRunning)
        {
            e.Cancel = true;
            return;
        }

        bool stopRunningWork = _isConverting || _onlineDownloadCancellation != null || _discImportCancellation != null;
        if (stopRunningWork)
        {
            if (MessageBox.Show(this, T("A conversion, online download, or disc import is still running. Stop it and close the application?"), T("Work in progress"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // The project save or discard prompt is only shown while the window appears in the
        // taskbar.
        if (ShowInTaskbar && !ConfirmDiscardOrSaveCurrentProject())
        {
            e.Cancel = true;
            return;
        }

        if (stopRunningWork)
        {
            _conversionCancellation?.Cancel();
            _conversionService.CancelActive();
            _onlineDownloadCancellation?.Cancel();
            _onlineMediaService.CancelActive();
            _discImportCancellation?.Cancel();
        }

        // This pass always cancels the close, because cleanup has to be awaited first.
        e.Cancel = true;
        _closeHandshakeRunning = true;
        _isClosing = true;
        SaveSettings();
        _recoveryAutosave.Dispose();
        _lifetime.Cancel();

        try
        {
            var discImport = _discImportCompletion?.Task;
            if (discImport != null)
            {
                // Waits at most three seconds for a disc import to finish and does not fail if it
                // is still running.
                await Task.WhenAny(discImport, Task.Delay(TimeSpan.FromSeconds(3)));
            }

            await _discTitleAdapter.DisposeAsync();
        }
        catch
        {
            // Shutdown continues even if background cleanup fails.
        }
        finally
        {
            _lifetime.Dispose();
            _closeHandshakeComplete = true;
            _closeHandshakeRunning = false;
            // Close is queued after this handler returns. Its Closing event then sees
            // _closeHandshakeComplete and lets the window close.
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}

internal static class MainWindowAcceleratorBootstrap
{
    /// <summary>
    /// Runs when the assembly loads, before any window exists, so every MainWindow gets the
    /// handler.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not MainWindow window)
            {
                return;
            }

            // Publishing is deferred to Loaded priority so the dispatcher runs it after the
            // current work.
            window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(window.PublishCommandAccelerators));
        }));
    }
}
