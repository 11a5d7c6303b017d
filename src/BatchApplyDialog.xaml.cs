/*
 * Lets the user pick a source media item, target items and settings categories, then copies those
 * categories from the source to the targets through the batch edit service. Whenever the source
 * changes, the target list is rebuilt from every item except the source, and checked rows are kept
 * by item id. Each row raises a change notification so the checkboxes stay in step, and every
 * selection action refreshes the count summary. On Apply the service's outcome is stored in Result
 * and the dialog result is set to true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class BatchApplyDialog : Window
    {
        private readonly IReadOnlyList<MediaItem> _items;
        /// <summary>
        /// Ids of the targets chosen by the caller. A rebuild consults them only when no row is
        /// currently checked, so they never override a user's own selection.
        /// </summary>
        private readonly HashSet<Guid> _initialTargetIds;
        private readonly ObservableCollection<BatchTargetSelection> _targets = new();
        public BatchEditResult? Result { get; private set; }

        public BatchApplyDialog(
            IReadOnlyList<MediaItem> items,
            MediaItem initialSource,
            IEnumerable<MediaItem> initialTargets)
        {
            _items = items;
            _initialTargetIds = initialTargets.Select(item => item.Id).ToHashSet();
            InitializeComponent();
            SourceCombo.ItemsSource = items;
            SourceCombo.SelectedItem = initialSource;
            TargetList.ItemsSource = _targets;
            RebuildTargets();
            LocalizationService.Current.Apply(this);
            LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
            // Unsubscribing on close means the shared localization service no longer calls back
            // into a closed window.
            Closed += (_, _) => LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
        }

        private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RebuildTargets();
        }

        private void RebuildTargets()
        {
            // Returns early while the list does not exist yet or no source is selected, so it can
            // be called during construction.
            if (TargetList is null || SourceCombo.SelectedItem is not MediaItem source)
                return;
            // Checked ids are captured before clearing so the choice survives a rebuild. For
            // example, with items A, B and C, source A and B checked, switching the source to C
            // gives rows A and B with only B checked.
            var selected = _targets.Where(row => row.IsSelected).Select(row => row.Item.Id).ToHashSet();
            _targets.Clear();
            foreach (var item in _items.Where(item => item != source))
                _targets.Add(new BatchTargetSelection(item,
                    selected.Contains(item.Id) ||
                    (selected.Count == 0 && _initialTargetIds.Contains(item.Id))));
            // When nothing ends up checked, for example after Select None followed by a source
            // change, every row is checked by default.
            if (_targets.All(row => !row.IsSelected))
                foreach (var row in _targets) row.IsSelected = true;
            UpdateSummary();
        }
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _targets) row.IsSelected = true;
            UpdateSummary();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _targets) row.IsSelected = false;
            UpdateSummary();
        }

        private void TargetCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSummary();
        }

        private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
        {
            // Posted to the window's dispatcher so the texts and summary are refreshed on its
            // thread after the event handler returns.
            Dispatcher.BeginInvoke(() =>
            {
                LocalizationService.Current.Apply(this);
                UpdateSummary();
            });
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (SourceCombo.SelectedItem is not MediaItem source)
                return;

            var targets = _targets.Where(row => row.IsSelected)
                .Select(row => row.Item)
                .ToArray();
            if (targets.Length == 0)
            {
                MessageBox.Show(this, T("Select at least one target item."), T("Apply settings in batch"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var options = new BatchEditOptions
            {
                TrimAndSegments = TrimCheck.IsChecked == true,
                Picture = PictureCheck.IsChecked == true,
                Watermark = WatermarkCheck.IsChecked == true,
                AudioAndSubtitles = AudioCheck.IsChecked == true,
                Effects = EffectsCheck.IsChecked == true,
                Tracks = TracksCheck.IsChecked == true,
                OutputProfile = ProfileCheck.IsChecked == true
            };
            // When all seven flags are false nothing would be copied, so the dialog stays open
            // with a hint.
            if (options.TrimAndSegments == false && options.Picture == false && options.Watermark == false &&
                options.AudioAndSubtitles == false && options.Effects == false && options.Tracks == false &&
                options.OutputProfile == false)
            {
                MessageBox.Show(this, T("Select at least one settings category."), T("Apply settings in batch"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Result is assigned before DialogResult, so the caller can read it once the dialog
            // reports success.
            Result = BatchEditService.Apply(source, targets, options);
            DialogResult = true;
        }

        private void UpdateSummary()
        {
            SelectionSummary.Text = T("{0} target item(s) selected", _targets.Count(row => row.IsSelected));
        }

        /// <summary>
        /// Looks up the translation of an English text, filling its placeholders from args, as with
        /// the count in the summary.
        /// </summary>
        private static string T(string english, params object[] args)
        {
            return LocalizationService.Current.Text(english, args);
        }
    }

    /// <summary>
    /// Row model for one target item. Setting IsSelected to its current value raises no
    /// notification.
    /// </summary>
    public sealed class BatchTargetSelection : INotifyPropertyChanged
    {
        private bool _isSelected;
        public BatchTargetSelection(MediaItem item, bool isSelected)
        {
            Item = item;
            _isSelected = isSelected;
        }
        public MediaItem Item { get; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
