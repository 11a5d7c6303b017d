using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>Shows the progress of one long task; Cancel (or closing the window) cancels it.</summary>
public partial class DownloadProgressWindow : Window
{
    private readonly CancellationTokenSource _cancellation;

    public DownloadProgressWindow(string title, CancellationTokenSource cancellation)
    {
        _cancellation = cancellation;
        InitializeComponent();
        Title = title;
        LocalizationService.MarkLiveText(StatusText);
        LocalizationService.MarkLiveText(DetailText);
        LocalizationService.Current.Apply(this);
    }

    public void Update(string status, double? fraction, string? speed, TimeSpan? eta, bool isPostProcessing = false, bool isComplete = false)
    {
        StatusText.Text = status;
        ProgressBar.IsIndeterminate = fraction is null && !isComplete || isPostProcessing;
        ProgressBar.Value = isComplete ? 1 : Math.Clamp(fraction ?? 0, 0, 1);
        var details = new List<string>();
        if (fraction is not null) details.Add(Math.Clamp(fraction.Value, 0, 1).ToString("P0", LocalizationService.Current.Culture));
        if (!string.IsNullOrWhiteSpace(speed)) details.Add(speed);
        if (eta is not null) details.Add(T("ETA {0}", eta.Value.ToString(@"hh\:mm\:ss")));
        DetailText.Text = string.Join(" · ", details);
        CancelButton.IsEnabled = !isComplete;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        _cancellation.Cancel();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_cancellation.IsCancellationRequested && CancelButton.IsEnabled) _cancellation.Cancel();
    }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
