/*
 * Shows one conversion's diagnostic log beside its input name and error, and lets the user save
 * the log to a text file.
 */
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class JobLogWindow : Window
    {
        public JobLogWindow(string fileName, string log, string? error)
        {
            InitializeComponent();
            FileNameText.Text = fileName;
            // A null or blank error is replaced by a localized "completed without a reported
            // error" message.
            ErrorText.Text = string.IsNullOrWhiteSpace(error) ? T("Completed without a reported error.") : error;
            LogText.Text = log;
            ApplyLocalization();
        }

        public void ApplyLocalization() => LocalizationService.Current.Apply(this);

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = T("Save diagnostics"), Filter = T("Text file") + "|*.txt", DefaultExt = ".txt", AddExtension = true, FileName = "conversion-diagnostics.txt" };
            if (dialog.ShowDialog(this) != true) return;
            // Saves the text currently in LogText; any failure becomes one localized warning
            // without the exception details.
            try { System.IO.File.WriteAllText(dialog.FileName, LogText.Text); } catch { MessageBox.Show(this, T("The diagnostics log could not be saved."), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private static string T(string value) => LocalizationService.Current.Text(value);
    }
}
