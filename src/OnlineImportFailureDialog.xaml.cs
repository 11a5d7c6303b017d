/*
 * Shows an online-download failure with its error text and lets the user update yt-dlp, view the
 * log, or choose retry or close; the caller reads DialogResult from ShowDialog to decide whether
 * to retry.
 */
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Диалог ошибки скачивания из сети: текст ошибки + кнопки «Обновить yt-dlp»,
/// «Показать лог» и «Повторить». DialogResult = true при «Повторить», false при «Закрыть».
/// </summary>
public partial class OnlineImportFailureDialog : Window
{
    private readonly string? _log;
    private readonly string _error;

    public OnlineImportFailureDialog(string error, string? log = null)
    {
        _error = error;
        _log = log;
        InitializeComponent();
        LocalizationService.MarkLiveText(ErrorText);
        ErrorText.Text = error;
        // The log button is hidden when the log is null, empty or whitespace only.
        LogButton.Visibility = string.IsNullOrWhiteSpace(log) ? Visibility.Collapsed : Visibility.Visible;
        LocalizationService.Current.Apply(this);
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        var updateWindow = new YtDlpUpdateWindow(log: null, message: null) { Owner = this };
        updateWindow.ShowDialog();
        // The notice appears only if the update window reports Updated, and this dialog stays open
        // afterwards.
        if (updateWindow.Updated)
            UpdatedText.Visibility = Visibility.Visible;
    }

    private void Log_Click(object sender, RoutedEventArgs e)
    {
        if (_log is not null)
            new JobLogWindow(LocalizationService.Current.Text("Online video"), _log, _error) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Setting DialogResult closes this modal window and makes ShowDialog return that value.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
