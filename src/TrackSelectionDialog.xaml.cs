/*
 * Lets the user review and edit the audio and subtitle track metadata of one media item in a grid,
 * then write it back. The constructor builds one row per reported track and keeps a cloned
 * snapshot of them for Reset. Rows are edited in place, and nothing reaches the item until Apply
 * passes its checks; it then replaces both of the item's track lists and closes the dialog with a
 * true result. Cancel closes with false and leaves the item untouched.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
namespace FreeVideoConverter;

public partial class TrackSelectionDialog : Window
{
    public enum TrackKind { Audio, Subtitle }
    public sealed class TrackRow
    {
        public required TrackKind Kind { get; init; }
        public required int SourceIndex { get; init; }
        /// <summary>
        /// One-based number for display, so SourceIndex 0 shows as track 1.
        /// </summary>
        public int Number => SourceIndex + 1;
        public string TypeLabel => T(Kind == TrackKind.Audio ? "Audio track" : "Subtitle track");
        public string IncludeAutomationName => T(Kind == TrackKind.Audio ? "Include audio track {0}" : "Include subtitle track {0}", Number);
        public string AccessibleSummary => $"{TypeLabel} {Number}; {Language ?? "—"}; {Title ?? "—"}";
        public bool IsSelected { get; set; }
        public string? Language { get; set; }
        public string? Title { get; set; }
        public bool IsDefault { get; set; }
        public bool IsForced { get; set; }
        public bool IsOriginal { get; set; }
        public bool IsCommentary { get; set; }
        public bool IsHearingImpaired { get; set; }
        public bool IsVisualImpaired { get; set; }
        public string? Codec { get; set; }
        /// <summary>
        /// Copies every metadata field into a new row; the caller supplies the kind and the
        /// position within that kind's list.
        /// </summary>
        public static TrackRow From(TrackKind kind, int sourceIndex, MediaTrackMetadata track) => new()
        {
            Kind = kind, SourceIndex = sourceIndex, IsSelected = track.IsSelected, Language = track.Language, Title = track.Title,
            IsDefault = track.IsDefault, IsForced = track.IsForced, IsOriginal = track.IsOriginal, IsCommentary = track.IsCommentary,
            IsHearingImpaired = track.IsHearingImpaired, IsVisualImpaired = track.IsVisualImpaired, Codec = track.Codec
        };
        /// <summary>
        /// A shallow copy is enough because every field is a value or an immutable string, so the
        /// copy can be edited without touching the source row.
        /// </summary>
        public TrackRow Clone() => (TrackRow)MemberwiseClone();
        /// <summary>
        /// Language and title are trimmed only here, after Apply has checked their untrimmed
        /// length.
        /// </summary>
        public MediaTrackMetadata ToMetadata() => new(Language?.Trim(), Title?.Trim(), IsSelected, IsDefault, IsForced, IsOriginal, IsCommentary, IsHearingImpaired, IsVisualImpaired)
        {
            Codec = Codec
        };
    }
    private readonly MediaItem _item;
    private readonly List<TrackRow> _original;
    public ObservableCollection<TrackRow> Rows { get; } = [];
    public TrackSelectionDialog(MediaItem item)
    {
        _item = item; InitializeComponent(); DataContext = this;
        AddRows(item.AudioTracks, item.AudioTrackCount, TrackKind.Audio); AddRows(item.SubtitleTracks, item.SubtitleTrackCount, TrackKind.Subtitle);
        // The snapshot holds clones, so edits to the live rows never reach what Reset restores.
        _original = Rows.Select(row => row.Clone()).ToList();
        EmptyText.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TrackGrid.Visibility = Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ApplyLocalization();
    }
    public void ApplyLocalization()
    {
        ApplyLocalizedHeaders();
        LocalizationService.Current.Apply(this);
        TrackGrid.Items.Refresh();
    }
    private void AddRows(IReadOnlyList<MediaTrackMetadata> tracks, int count, TrackKind kind)
    {
        // The reported count drives the loop, not the list length. When the count is 3 and only 2
        // tracks have metadata, index 2 gets an empty placeholder that is selected, with every
        // flag cleared.
        for (var index = 0; index < count; index++)
        {
            var track = index < tracks.Count ? tracks[index] : new MediaTrackMetadata(null, null, true, false, false, false, false, false, false);
            Rows.Add(TrackRow.From(kind, index, track));
        }
    }
    private void ApplyLocalizedHeaders()
    {
        IncludeColumn.Header = T("Include"); TypeColumn.Header = T("Type"); IndexColumn.Header = T("Track"); LanguageColumn.Header = T("Language");
        TitleColumn.Header = T("Title"); DefaultColumn.Header = T("Default"); ForcedColumn.Header = T("Forced"); OriginalColumn.Header = T("Original");
        CommentaryColumn.Header = T("Commentary"); HearingColumn.Header = T("Hearing impaired"); VisualColumn.Header = T("Visual impaired");
    }
    /// <summary>
    /// TrackRow raises no property-change notifications, so the grid is refreshed to show the
    /// changed checkboxes.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var row in Rows) row.IsSelected = true; TrackGrid.Items.Refresh(); }
    private void ClearAll_Click(object sender, RoutedEventArgs e) { foreach (var row in Rows) row.IsSelected = false; TrackGrid.Items.Refresh(); }
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Reset installs fresh clones so that the snapshot stays reusable for later resets.
        Rows.Clear();
        foreach (var row in _original) Rows.Add(row.Clone());
    }
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The first call commits the cell being edited and the second commits its row, so the
        // checks below see the values still being typed.
        TrackGrid.CommitEdit();
        TrackGrid.CommitEdit();
        // Default is counted per kind: one default audio track plus one default subtitle track
        // passes, but two default audio tracks show the message and leave the item unchanged.
        if (Rows.GroupBy(row => row.Kind).Any(group => group.Count(row => row.IsDefault) > 1))
        {
            MessageBox.Show(this, T("Only one track of each type can be marked as default."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Rows.Any(row => !ValidText(row.Language, 32) || !ValidText(row.Title, 256)))
        {
            MessageBox.Show(this, T("Track language is limited to 32 characters and title to 256 characters."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Replace(_item.AudioTracks, Rows.Where(row => row.Kind == TrackKind.Audio));
        Replace(_item.SubtitleTracks, Rows.Where(row => row.Kind == TrackKind.Subtitle));
        _item.NotifyEditSummary();
        DialogResult = true;
    }
    /// <summary>
    /// A null value passes. Any other value fails if it is longer than the limit or contains a
    /// control character such as a tab or newline.
    /// </summary>
    private static bool ValidText(string? value, int maximum) => value is null || (value.Length <= maximum && value.All(character => !char.IsControl(character)));
    private static void Replace(List<MediaTrackMetadata> target, IEnumerable<TrackRow> rows)
    {
        target.Clear();
        // The target is cleared and rebuilt in source order, so the item ends up with exactly one
        // entry per row of that kind.
        target.AddRange(rows.OrderBy(row => row.SourceIndex).Select(row => row.ToMetadata()));
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private static string T(string value, params object[] args) => LocalizationService.Current.Text(value, args);
}
