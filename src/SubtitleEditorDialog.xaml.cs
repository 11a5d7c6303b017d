/*
 * Edits one subtitle document through a SubtitleEditSession and hands back a prepared subtitle
 * candidate for a media item. The constructor fills the form from its arguments and shows an empty
 * document. Window_Loaded then swaps in a session over the file at the given path, if there is
 * one. Each change goes through Edit, which first commits the style fields to the session, then
 * runs the change, then redraws the grid and style fields from the session's document with
 * RefreshDocument, so the form mirrors the session after every step. Export and Apply run an empty
 * edit first, so typed style values are committed, or refused, before the document is used.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// The subtitle studio: opens or starts a subtitle document, edits its cues and style, imports and
/// exports SRT/ASS files, and hands back the prepared subtitle as an unapplied candidate.
/// </summary>
public partial class SubtitleEditorDialog : Window
{
    /// <summary>
    /// A grid row whose times are already formatted as text. Id ties the row back to its cue in the
    /// session, so a selection can be found again after the rows are rebuilt.
    /// </summary>
    private sealed record CueRow(Guid Id, string Start, string End, string Text);

    private readonly MediaItem _item;
    private readonly string? _subtitlePath;
    private readonly SubtitleFileService _files = new();
    /// <summary>
    /// Starts over an empty document so the constructor's RefreshDocument has something to show.
    /// Window_Loaded replaces it when a subtitle path was given.
    /// </summary>
    private SubtitleEditSession _session = new(new SubtitleDocument());

    public SubtitleEditorDialog(MediaItem item, FfmpegLocator locator, string? subtitlePath, string language, string title, bool isDefault, bool isForced)
    {
        _item = item;
        _subtitlePath = subtitlePath;
        InitializeComponent();
        LocalizationService.MarkLiveText(SourceText);
        LocalizationService.MarkLiveText(CueCountText);
        // Burning in needs video, so for audio-only items the burn option is disabled and the soft
        // option ends up checked.
        BurnRadio.IsEnabled = item.HasVideo;
        BurnRadio.IsChecked = item.HasVideo && item.BurnSubtitles;
        SoftRadio.IsChecked = BurnRadio.IsChecked != true;
        // An empty or whitespace language falls back to the code "und".
        LanguageText.Text = string.IsNullOrWhiteSpace(language) ? "und" : language;
        TrackTitleText.Text = title;
        DefaultCheck.IsChecked = isDefault;
        ForcedCheck.IsChecked = isForced;
        // Default cue editor times, 0 to 2 seconds, are used by the first Add before any row is
        // selected.
        CueStartText.Text = SubtitleCue.FormatTime(TimeSpan.Zero);
        CueEndText.Text = SubtitleCue.FormatTime(TimeSpan.FromSeconds(2));
        LocalizationService.Current.Apply(this);
        CueStartColumn.Header = T("Start");
        CueEndColumn.Header = T("End");
        CueTextColumn.Header = T("Text");
        PreviewKeyDown += SubtitleEditorDialog_PreviewKeyDown;
        // Shows the empty starting document. A file named by subtitlePath is loaded later,
        // asynchronously, in Window_Loaded.
        RefreshDocument();
    }

    public OwnedSubtitleCandidate? ResultCandidate { get; private set; }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Without a path the session keeps its empty new document.
        if (_subtitlePath is null) return;
        try
        {
            // If loading fails, the empty session stays in place and a warning is shown.
            // RefreshDocument runs in both cases.
            _session = new SubtitleEditSession(await _files.LoadAsync(_subtitlePath));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Subtitle studio"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        RefreshDocument();
    }

    /// <summary>
    /// Rebuilds every grid row from the session's document and rewrites every style field, so any
    /// unsaved text in those fields is replaced by the session's values. An explicit select id wins
    /// over the current selection. If neither matches a row, for example because that cue was
    /// deleted, the grid is left with no selection.
    /// </summary>
    private void RefreshDocument(Guid? select = null)
    {
        SubtitleDocument document = _session.Document;
        SourceText.Text = document.SourcePath is null ? T("New subtitle") : Path.GetFileName(document.SourcePath);
        CueCountText.Text = T("{0} cue(s)", document.Cues.Count);
        var rows = document.Cues.Select(cue => new CueRow(cue.Id, SubtitleCue.FormatTime(cue.Start), SubtitleCue.FormatTime(cue.End), cue.Text)).ToList();
        // The current selection is read before ItemsSource is swapped for the new row list.
        Guid? selected = select ?? (CueGrid.SelectedItem as CueRow)?.Id;
        CueGrid.ItemsSource = rows;
        CueGrid.SelectedItem = rows.FirstOrDefault(row => row.Id == selected);
        if (CueGrid.SelectedItem is not null) CueGrid.ScrollIntoView(CueGrid.SelectedItem);
        SubtitleStyle style = document.Style;
        FontFamilyText.Text = style.FontFamily;
        // Numbers are written with the invariant culture, so they parse back through ParseNumber,
        // which also uses the invariant culture.
        FontSizeText.Text = style.FontSize.ToString(CultureInfo.InvariantCulture);
        PrimaryColorText.Text = style.PrimaryColor;
        OutlineColorText.Text = style.OutlineColor;
        OutlineWidthText.Text = style.OutlineWidth.ToString(CultureInfo.InvariantCulture);
        ShadowDepthText.Text = style.ShadowDepth.ToString(CultureInfo.InvariantCulture);
        BoldCheck.IsChecked = style.Bold;
        ItalicCheck.IsChecked = style.Italic;
        // Picks the combo item whose Tag text equals the enum name of the position. If no Tag
        // matches, SelectedItem becomes null, and CommitStyle then falls back to BottomCenter.
        PositionCombo.SelectedItem = PositionCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), style.Position.ToString(), StringComparison.Ordinal));
        MarginHorizontalText.Text = style.MarginHorizontal.ToString(CultureInfo.InvariantCulture);
        MarginVerticalText.Text = style.MarginVertical.ToString(CultureInfo.InvariantCulture);
        // The undo and redo buttons track the session after every refresh.
        UndoButton.IsEnabled = _session.CanUndo;
        RedoButton.IsEnabled = _session.CanRedo;
    }

    /// <summary>Runs one edit (after any pending style change) and shows why it was refused.</summary>
    private bool Edit(Action<SubtitleEditSession> edit, Func<Guid?>? select = null)
    {
        // CommitStyle runs inside the try. For example, with "abc" in the size field, ParseNumber
        // throws, the edit never runs, the message reads "Size must be a number.", and the refresh
        // in the catch puts the session's size back into the field.
        try
        {
            CommitStyle();
            edit(_session);
            // select is only invoked after the edit succeeded, so it can return the id of a cue
            // that the edit just added.
            RefreshDocument(select?.Invoke());
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Subtitle studio"), MessageBoxButton.OK, MessageBoxImage.Information);
            // If CommitStyle succeeded but the edit then threw, the style change has already been
            // passed to SetStyle and stays in the session.
            RefreshDocument();
            return false;
        }
    }

    /// <summary>
    /// Builds a style from every field and normalizes it. SetStyle is called only when the result
    /// differs from the document's style under !=, so an untouched form makes no SetStyle call.
    /// Margins are cut to whole numbers by the int cast before Normalize: "12.7" becomes 12.
    /// </summary>
    private void CommitStyle()
    {
        SubtitleStyle style = new SubtitleStyle
        {
            FontFamily = FontFamilyText.Text,
            FontSize = ParseNumber(FontSizeText, "Size"),
            PrimaryColor = PrimaryColorText.Text,
            OutlineColor = OutlineColorText.Text,
            OutlineWidth = ParseNumber(OutlineWidthText, "Outline width"),
            ShadowDepth = ParseNumber(ShadowDepthText, "Shadow"),
            Bold = BoldCheck.IsChecked == true,
            Italic = ItalicCheck.IsChecked == true,
            Position = Enum.TryParse((PositionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out SubtitlePosition position) ? position : SubtitlePosition.BottomCenter,
            MarginHorizontal = (int)ParseNumber(MarginHorizontalText, "Horizontal margin"),
            MarginVertical = (int)ParseNumber(MarginVerticalText, "Vertical margin")
        }.Normalize();
        if (style != _session.Document.Style) _session.SetStyle(style);
    }

    private void CueGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Copies the selected row into the cue editors. When the selection is cleared, the editors
        // keep their text, so it can be added again as a new cue.
        if (CueGrid.SelectedItem is not CueRow row) return;
        CueStartText.Text = row.Start;
        CueEndText.Text = row.End;
        CueText.Text = row.Text;
    }

    private void AddCue_Click(object sender, RoutedEventArgs e)
    {
        // The cue is created outside the lambda so that the select callback can return its Id, and
        // the refresh then selects and scrolls to the new row.
        var cue = new SubtitleCue();
        Edit(session =>
        {
            // Times are parsed inside the edit, so a badly formatted time comes out as Edit's
            // message box and nothing is added.
            cue.Start = ParseTime(CueStartText);
            cue.End = ParseTime(CueEndText);
            cue.Text = CueText.Text;
            session.AddCue(cue);
        }, () => cue.Id);
    }

    private void UpdateCue_Click(object sender, RoutedEventArgs e)
    {
        if (CueGrid.SelectedItem is not CueRow row) return;
        // Replaces the start, end and text of the selected cue, found by its Id, with the editor
        // values. With no row selected the click does nothing.
        Edit(session => session.UpdateCue(row.Id, ParseTime(CueStartText), ParseTime(CueEndText), CueText.Text));
    }

    private void DeleteCue_Click(object sender, RoutedEventArgs e)
    {
        if (CueGrid.SelectedItem is not CueRow row) return;
        // The index is taken before the edit, because the refresh rebuilds the rows.
        int index = CueGrid.SelectedIndex;
        // Selects the row that moved into the deleted one's place, or the new last row. Deleting
        // index 4 of 5 rows leaves 4 rows, and Math.Min(4, 3) gives 3. If the list becomes empty,
        // -1 clears the selection.
        if (Edit(session => session.DeleteCue(row.Id)))
            CueGrid.SelectedIndex = Math.Min(index, CueGrid.Items.Count - 1);
    }

    /// <summary>
    /// The shift is parsed in seconds and may be fractional or negative. Any value that is not a
    /// finite number is refused through Edit.
    /// </summary>
    private void Offset_Click(object sender, RoutedEventArgs e) =>
        Edit(session => session.OffsetAll(TimeSpan.FromSeconds(ParseNumber(OffsetText, "Shift all cues (seconds)"))));

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Undo and redo bypass Edit, so style values typed but not yet committed are not saved,
        // and RefreshDocument overwrites them.
        if (_session.Undo()) RefreshDocument();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Redo()) RefreshDocument();
    }

    private void SubtitleEditorDialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The shortcuts are ignored while a TextBox has focus, which leaves Ctrl+Z and Ctrl+Y to
        // the text box itself.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.Z) { Undo_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Y) { Redo_Click(sender, e); e.Handled = true; }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = T("Choose subtitle file"),
            Filter = T("Subtitle files") + "|*.srt;*.ass;*.ssa|" + T("All files") + "|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The file is loaded before Edit, so a load error shows as a warning and leaves the
            // session untouched.
            SubtitleDocument imported = await _files.LoadAsync(dialog.FileName);
            // Replacing the cues, style, format and source path all happens in a single Apply
            // call, so the whole import is one session edit. Edit's CommitStyle runs first, and
            // then the imported style overwrites it.
            Edit(session => session.Apply(document =>
            {
                document.Cues.Clear();
                document.Cues.AddRange(imported.Cues);
                document.Style = imported.Style;
                document.Format = imported.Format;
                document.SourcePath = imported.SourcePath;
            }));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Subtitle studio"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // An empty edit commits pending style fields. If they are invalid, the refusal message is
        // shown and nothing is exported.
        if (!Edit(_ => { })) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = T("Export subtitles"),
            Filter = "SubRip (*.srt)|*.srt|Advanced SubStation Alpha (*.ass)|*.ass",
            FilterIndex = _session.Document.Format == SubtitleFileFormat.AdvancedSubStationAlpha ? 2 : 1,
            FileName = Path.GetFileNameWithoutExtension(_session.Document.SourcePath ?? _item.FileName),
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // The format follows the extension of the chosen name. Anything other than ".ass", in any
        // letter case, is saved as SubRip.
        var format = string.Equals(Path.GetExtension(dialog.FileName), ".ass", StringComparison.OrdinalIgnoreCase)
            ? SubtitleFileFormat.AdvancedSubStationAlpha
            : SubtitleFileFormat.SubRip;
        try
        {
            await _files.SaveAsync(_session.Document, dialog.FileName, format, overwrite: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Export subtitles"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Style fields are committed first, so the candidate uses the style currently shown.
        if (!Edit(_ => { })) return;
        // The window is disabled while the candidate is being prepared. It is enabled again only
        // on failure, because success closes the dialog through DialogResult.
        IsEnabled = false;
        try
        {
            ResultCandidate = await new SubtitleWorkTransaction().PrepareAsync(
                _session.Document,
                _item.Id,
                BurnRadio.IsChecked == true ? SubtitleOutputMode.BurnIntoVideo : SubtitleOutputMode.EmbeddedTrack,
                LanguageText.Text,
                TrackTitleText.Text,
                DefaultCheck.IsChecked == true,
                ForcedCheck.IsChecked == true);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            IsEnabled = true;
            MessageBox.Show(this, ex.Message, T("Subtitle studio"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Throws rather than returning a flag, so callers inside Edit turn a bad time into a message
    /// box.
    /// </summary>
    private static TimeSpan ParseTime(TextBox box) =>
        SubtitleCue.TryParseTime(box.Text, out TimeSpan value)
            ? value
            : throw new FormatException(T("Enter the cue start and end as HH:MM:SS.mmm."));

    /// <summary>
    /// Text is trimmed and parsed with the invariant culture. NumberStyles.Float does not allow
    /// thousands separators, so "1,5" is refused. double.IsFinite also refuses "NaN" and
    /// "Infinity", which TryParse would otherwise accept.
    /// </summary>
    private static double ParseNumber(TextBox box, string field) =>
        double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value
            : throw new FormatException(T("{0} must be a number.", T(field)));

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
