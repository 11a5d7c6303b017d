/*
 * Shows the stored conversion history in a searchable grid, where the user can open an entry's
 * output, view its diagnostic log, retry it, export the rows to CSV or clear the history. The
 * constructor loads the entries once into _entries. RefreshFilter then copies the entries that
 * match the search text and the failed-only box into VisibleEntries, which the grid binds to
 * through DataContext. Retry stores the chosen entry in RetryEntry and closes the dialog with a
 * true result, so the caller can read it.
 */
using FreeVideoConverter.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FreeVideoConverter
{
    public partial class HistoryWindow : Window
    {
        private readonly ConversionHistoryService _service;
        /// <summary>
        /// Full loaded history; VisibleEntries is filled only from this list, so filtering never
        /// drops entries from it.
        /// </summary>
        private List<ConversionHistoryEntry> _entries = new();
        /// <summary>
        /// Set only by Retry_Click, so it stays null when the window is closed any other way.
        /// </summary>
        public ConversionHistoryEntry? RetryEntry { get; private set; }
        public ObservableCollection<ConversionHistoryEntry> VisibleEntries { get; } = new();

        public HistoryWindow(ConversionHistoryService? service = null)
        {
            _service = service ?? new ConversionHistoryService(null);
            InitializeComponent();
            DataContext = this;
            string? loadError = null;
            // A failed load leaves an empty history instead of failing the window, and keeps the
            // message for display.
            try { _entries = _service.Load(); } catch (Exception exception) { _entries = new(); loadError = exception.Message; }
            RefreshFilter();
            ApplyLocalization();
            // Set after ApplyLocalization because that call overwrites CountText with the entry
            // count.
            if (loadError != null) CountText.Text = loadError;
        }

        public void ApplyLocalization()
        {
            LocalizationService.Current.Apply(this);
            FinishedColumn.Header = T("Finished");
            StatusColumn.Header = T("Status");
            InputColumn.Header = T("Input");
            PresetColumn.Header = T("Preset");
            OutputColumn.Header = T("Output");
            RetriesColumn.Header = T("Retries");
            HistoryGrid.Items.Refresh();
            CountText.Text = T("{0} history entries", VisibleEntries.Count);
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) => RefreshFilter();

        private void RefreshFilter()
        {
            // Returns early if called before the named controls exist.
            if (SearchText == null || VisibleEntries == null) return;
            // The selection is captured before Clear empties the grid, then restored by Id.
            var selected = HistoryGrid?.SelectedItem as ConversionHistoryEntry;
            VisibleEntries.Clear();
            foreach (var entry in ConversionHistoryService.Filter(_entries, SearchText.Text, FailedOnlyCheck?.IsChecked == true)) VisibleEntries.Add(entry);
            // If the old selection is filtered out, FirstOrDefault yields null and nothing stays
            // selected.
            if (selected != null && HistoryGrid != null) HistoryGrid.SelectedItem = VisibleEntries.FirstOrDefault(entry => entry.Id == selected.Id);
            CountText.Text = T("{0} history entries", VisibleEntries.Count);
        }

        private void HistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = HistoryGrid.SelectedItem as ConversionHistoryEntry;
            // With no selection, every action button is disabled.
            OpenOutputButton.IsEnabled = selected?.CanOpenOutput ?? false;
            ViewLogButton.IsEnabled = selected?.HasDiagnosticLog ?? false;
            RetryButton.IsEnabled = selected?.CanRetry ?? false;
        }

        private void OpenOutput_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute opens the output file with its associated program.
            if (HistoryGrid.SelectedItem is ConversionHistoryEntry entry && entry.CanOpenOutput && entry.OutputPath != null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(entry.OutputPath) { UseShellExecute = true });
        }

        private void ViewLog_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryGrid.SelectedItem is ConversionHistoryEntry entry && entry.HasDiagnosticLog)
                new JobLogWindow(entry.InputText, entry.DiagnosticLog!, entry.Error) { Owner = this }.ShowDialog();
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            if (!(HistoryGrid.SelectedItem is ConversionHistoryEntry entry) || !entry.CanRetry) return;
            RetryEntry = entry;
            // Setting DialogResult closes a window shown with ShowDialog, which then returns true.
            DialogResult = true;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = T("Export conversion history"), Filter = T("CSV file") + "|*.csv", DefaultExt = ".csv", AddExtension = true, FileName = "conversion-history.csv" };
            if (dialog.ShowDialog(this) != true) return;
            // Only VisibleEntries is written, so the current filters decide the rows; export
            // errors appear as a warning.
            try { ConversionHistoryService.ExportCsv(dialog.FileName, VisibleEntries); } catch (Exception error) { MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // An empty history returns without asking, and nothing is cleared unless the user
            // answers Yes.
            if (_entries.Count == 0 || MessageBox.Show(this, T("Clear every conversion history entry?"), T("Clear history"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The store is cleared first, so if this throws, the in-memory list stays intact.
            _service.Clear();
            _entries.Clear();
            RefreshFilter();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Looks up localized text and fills placeholders such as {0} from args.
        /// </summary>
        private static string T(string value, params object[] args) => LocalizationService.Current.Text(value, args);
    }
}
