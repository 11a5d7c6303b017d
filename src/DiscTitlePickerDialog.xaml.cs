/*
 * A WPF dialog that lets the user pick which titles from a disc scan to queue. The constructor
 * wraps each scanned title in a DiscTitleRow, preselects main-feature titles, and gives every row
 * a callback so any change to its IsSelected flag refreshes the count text and the Add button. The
 * buttons, double-click, Ctrl+A and Space all work by setting IsSelected on rows. Committing turns
 * the selected title ids into queue items through DiscSourceSelection and sets DialogResult to
 * true, after which callers read SelectedQueueItems.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace FreeVideoConverter;

public partial class DiscTitlePickerDialog : Window
{
    private readonly DiscSourceScanResult _scan;

    /// <summary>
    /// Recomputed on every read, in row order, so it always matches the current check states.
    /// </summary>
    public IReadOnlyList<string> SelectedTitleIds => Rows
        .Where(row => row.IsSelected)
        .Select(row => row.Title.Id)
        .ToArray();

    public ObservableCollection<DiscTitleRow> Rows { get; } = [];

    /// <summary>
    /// Stays empty until CommitSelection succeeds with at least one selected title.
    /// </summary>
    public IReadOnlyList<DiscSourceQueueItem> SelectedQueueItems { get; private set; } = [];

    public DiscTitlePickerDialog(DiscSourceScanResult scan)
    {
        _scan = scan ?? throw new ArgumentNullException(nameof(scan));
        // An empty scan is rejected because later code indexes Rows[0] without checking.
        if (scan.Titles.Count == 0) {
            throw new ArgumentException("The scan result contains no selectable titles.", nameof(scan));
        }
        foreach (var title in scan.Titles) {
            // Rows are built before InitializeComponent, so the selection callbacks fired here
            // reach UpdateSelectionState while IsInitialized is still false, and it returns before
            // touching the named controls.
            Rows.Add(new DiscTitleRow(title, OnRowSelectionChanged) { IsSelected = title.IsMainFeature });
        }
        // Guarantees a starting selection: a scan with no main-feature title starts with its first
        // title checked.
        if (!Rows.Any(row => row.IsSelected)) {
            Rows[0].IsSelected = true;
        }

        InitializeComponent();
        DataContext = this;
        ApplyLocalization();
        UpdateSelectionState();
        // Focus is deferred to Loaded, when the list is part of a shown window and can take
        // keyboard focus.
        Loaded += (_, _) =>
        {
            TitleList.SelectedItem = Rows.FirstOrDefault(row => row.IsSelected) ?? Rows[0];
            TitleList.Focus();
            Keyboard.Focus(TitleList);
        };
    }

    /// <summary>
    /// Public so the dialog can be relabelled later. It also rebuilds every row's cached strings
    /// and the count text.
    /// </summary>
    public void ApplyLocalization()
    {
        Title = T("Disc titles");
        HeadingText.Text = T("Disc titles");
        SubheadingText.Text = T("Select titles to add");
        SelectMainButton.Content = T("Main feature");
        SelectAllButton.Content = T("Select all");
        ClearAllButton.Content = T("Clear all");
        CancelDialogButton.Content = T("Cancel");
        AddSelectedButton.Content = T("Select titles to add");
        UnencryptedText.Text = T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.");
        NoDecryptionText.Text = T("This importer does not decrypt or bypass CSS, AACS, BD+, or other access controls.");
        // The banner appears only when the scan hid at least one title.
        FilteredBanner.Visibility = _scan.FilteredTitles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FilteredText.Text = T("{0} duplicate, empty/menu, short, damaged, or incomplete title(s) were hidden.", _scan.FilteredTitles.Count);
        AutomationProperties.SetName(TitleList, T("Disc titles"));
        foreach (var row in Rows) {
            row.RefreshLocalization();
        }
        UpdateSelectionState();
    }

    public void SetSelectedTitleIds(IEnumerable<string> titleIds)
    {
        ArgumentNullException.ThrowIfNull(titleIds);
        // An ordinal set gives exact, case-sensitive matching. Ids that match no row are ignored,
        // and every row whose id is absent is unchecked.
        var ids = titleIds.ToHashSet(StringComparer.Ordinal);
        foreach (var row in Rows) {
            row.IsSelected = ids.Contains(row.Title.Id);
        }
        UpdateSelectionState();
    }

    private void OnRowSelectionChanged()
    {
        UpdateSelectionState();
    }

    private void UpdateSelectionState()
    {
        // Guards against running before InitializeComponent has assigned the named controls.
        if (!IsInitialized) {
            return;
        }
        var selected = Rows.Count(row => row.IsSelected);
        AddSelectedButton.IsEnabled = selected > 0;
        SelectionStatusText.Text = T("{0} selected", selected);
    }

    private void SelectMain_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows) {
            row.IsSelected = row.Title.IsMainFeature;
        }
        // If no title is a main feature, every row ends up cleared and the list selection becomes
        // null.
        TitleList.SelectedItem = Rows.FirstOrDefault(row => row.Title.IsMainFeature);
    }

    /// <summary>
    /// No explicit status update is needed in the bulk handlers, because each changed IsSelected
    /// setter calls back into UpdateSelectionState.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows) {
            row.IsSelected = true;
        }
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows) {
            row.IsSelected = false;
        }
    }

    private void AddSelected_Click(object sender, RoutedEventArgs e)
    {
        CommitSelection();
    }

    private void CommitSelection()
    {
        // Repeats the empty-selection check so the dialog never closes with an empty queue.
        if (SelectedTitleIds.Count == 0) {
            MessageBox.Show(this, T("Select titles to add"), T("Disc titles"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedQueueItems = DiscSourceSelection.CreateQueueItems(_scan, SelectedTitleIds);
        DialogResult = true;
    }

    private void TitleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click toggles the check state of the highlighted row rather than changing the
        // list selection.
        if (TitleList.SelectedItem is DiscTitleRow row) {
            row.IsSelected = !row.IsSelected;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the window's preview phase so Ctrl+A checks every row and the list never
        // receives it.
        if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
            foreach (var row in Rows) {
                row.IsSelected = true;
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Space && TitleList.IsKeyboardFocusWithin) {
            // Space acts on all highlighted rows and falls back to the single SelectedItem.
            var rows = TitleList.SelectedItems.Cast<DiscTitleRow>().ToArray();
            if (rows.Length == 0 && TitleList.SelectedItem is DiscTitleRow selectedRow) {
                rows = [selectedRow];
            }
            if (rows.Length == 0) {
                return;
            }
            // With a mixed set, everything becomes checked; only when all targets are already
            // checked are they cleared. For example, two highlighted rows with one checked both
            // end up checked.
            var makeSelected = rows.Any(row => !row.IsSelected);
            foreach (var row in rows) {
                row.IsSelected = makeSelected;
            }
            // Marking the event handled stops the list from processing the same Space press.
            e.Handled = true;
        }
    }

    /// <summary>
    /// All visible and automation text passes through LocalizationService, and args fill the
    /// numbered placeholders.
    /// </summary>
    private static string T(string value, params object[] args)
    {
        return LocalizationService.Current.Text(value, args);
    }

    /// <summary>
    /// Per-title view model. Its localized strings are cached in fields and only change when
    /// RefreshLocalization runs.
    /// </summary>
    public sealed class DiscTitleRow : INotifyPropertyChanged
    {
        private readonly Action _selectionChanged;
        private bool _isSelected;
        private string _summary = string.Empty;
        private string _trackLanguages = string.Empty;
        private string _mainFeatureText = string.Empty;
        private string _selectionAutomationName = string.Empty;
        private string _accessibleSummary = string.Empty;

        public DiscTitleRow(DiscSourceTitle title, Action selectionChanged)
        {
            Title = title;
            _selectionChanged = selectionChanged;
            RefreshLocalization();
        }

        public DiscSourceTitle Title { get; }
        public string Name => Title.Name;
        /// <summary>
        /// Hours appear only from one hour up: 1h05m30s gives "1:05:30", and 42m07s gives "42:07".
        /// </summary>
        public string DurationText => Title.Duration.ToString(Title.Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        public Visibility MainFeatureVisibility => Title.IsMainFeature ? Visibility.Visible : Visibility.Collapsed;
        public string Summary => _summary;
        public string TrackLanguages => _trackLanguages;
        public string MainFeatureText => _mainFeatureText;
        public string SelectionAutomationName => _selectionAutomationName;
        public string AccessibleSummary => _accessibleSummary;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Ignoring equal assignments keeps the bulk loops from raising notifications and
                // count refreshes for rows that did not change.
                if (_isSelected == value) {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged();
                _selectionChanged();
            }
        }

        public void RefreshLocalization()
        {
            _summary = T("{0} chapters · {1} audio tracks · {2} subtitle tracks", Title.Chapters.Count, Title.AudioTracks.Count, Title.SubtitleTracks.Count);
            // A track with no language shows as "und", and repeats are dropped, so languages en,
            // en, null give "en, und".
            var audioLanguages = string.Join(", ", Title.AudioTracks.Select(track => track.Language ?? "und").Distinct());
            var subtitleLanguages = string.Join(", ", Title.SubtitleTracks.Select(track => track.Language ?? "und").Distinct());
            // A dash stands in when a title has no tracks of that kind.
            _trackLanguages = $"{T("Audio")}: {(string.IsNullOrWhiteSpace(audioLanguages) ? "—" : audioLanguages)}   ·   {T("Subtitles")}: {(string.IsNullOrWhiteSpace(subtitleLanguages) ? "—" : subtitleLanguages)}";
            _mainFeatureText = T("Main feature");
            _selectionAutomationName = T("Select {0}", Name);
            // Built from the freshly computed summary and language strings, so it must follow
            // them.
            _accessibleSummary = $"{Name}; {DurationText}; {_summary}; {_trackLanguages}";
            // The cached properties have no setters, so change notifications are raised by name
            // here for the bindings to re-read.
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(TrackLanguages));
            OnPropertyChanged(nameof(MainFeatureText));
            OnPropertyChanged(nameof(SelectionAutomationName));
            OnPropertyChanged(nameof(AccessibleSummary));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
