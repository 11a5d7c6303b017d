/*
 * Backs a WPF dialog that keeps a list of named conversion presets. The user can save the current
 * settings as a preset, mark favorites, delete, import, export and apply one. The full list lives
 * in _profiles, and VisibleProfiles is a filtered copy that RefreshFilter rebuilds from the search
 * box and the favorites check; the list control binds to it through DataContext. Every handler
 * that changes _profiles calls Persist and then refilters, reselecting by Id because the refilter
 * clears the collection. Apply sets AppliedProfile and closes with a true DialogResult, so callers
 * read AppliedProfile after that.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class CustomPresetDialog : Window
{
    private readonly CustomPresetService _service;
    private readonly ConversionSettings _current;
    private readonly List<CustomPresetProfile> _profiles;
    /// <summary>
    /// Holds the last translated default name so ApplyLocalization can tell whether the name box
    /// still shows an untouched default.
    /// </summary>
    private string _localizedDefaultName = "My preset";
    public CustomPresetProfile? AppliedProfile { get; private set; }
    public ObservableCollection<CustomPresetProfile> VisibleProfiles { get; } = new();

    public CustomPresetDialog(ConversionSettings current, CustomPresetService? service = null)
    {
        _current = current;
        // When no service is passed, one is built with a null argument, and CustomPresetService
        // decides what that null means.
        _service = service ?? new CustomPresetService(null);
        InitializeComponent();
        DataContext = this;
        // If loading fails, the dialog still opens with an empty list, and the error text appears
        // in the status line.
        try { _profiles = _service.Load(); }
        catch (Exception ex) { _profiles = new(); StatusText.Text = ex.Message; }
        RefreshFilter();
        ApplyLocalization();
    }

    public void ApplyLocalization()
    {
        // This check runs before translating. The box counts as default if it matches the previous
        // translation or the English text, so a name the user typed survives a language switch.
        bool defaultName = NameText.Text == _localizedDefaultName || NameText.Text == "My preset";
        LocalizationService.Current.Apply(this);
        if (defaultName) { _localizedDefaultName = T("My preset"); NameText.Text = _localizedDefaultName; }
        // Forces the list to re-render its existing items after the language change.
        PresetList.Items.Refresh();
        UpdateSelectedText();
    }
    private void Filter_Changed(object sender, RoutedEventArgs e) => RefreshFilter();
    private void RefreshFilter()
    {
        // Filter_Changed can fire while InitializeComponent is still creating controls, so missing
        // controls end the refresh early.
        if (VisibleProfiles == null || SearchText == null) return;
        // The selection is remembered by Id because clearing VisibleProfiles drops it. If that
        // preset is now filtered out, FirstOrDefault yields null and nothing stays selected.
        var selectedId = (PresetList?.SelectedItem as CustomPresetProfile)?.Id;
        VisibleProfiles.Clear();
        foreach (var profile in CustomPresetService.Filter(_profiles, SearchText.Text.Trim(), FavoritesOnlyCheck?.IsChecked == true))
            VisibleProfiles.Add(profile);
        if (selectedId != null && PresetList != null)
            PresetList.SelectedItem = VisibleProfiles.FirstOrDefault(profile => profile.Id == selectedId);
    }
    private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelectedText();
    private void UpdateSelectedText()
    {
        var selected = PresetList.SelectedItem as CustomPresetProfile;
        if (selected == null) { SelectedNameText.Text = T("No preset selected"); SelectedSummaryText.Text = string.Empty; return; }
        SelectedNameText.Text = selected.Name;
        SelectedSummaryText.Text = selected.Summary;
    }
    private void SaveCurrent_Click(object sender, RoutedEventArgs e)
    {
        string name = NameText.Text.Trim();
        // Length is counted after trimming, so "   " fails as empty and 81 characters fail as too
        // long. Any control character, such as a tab, also rejects the name.
        if (name.Length < 1 || name.Length > 80 || name.Any(char.IsControl))
        { MessageBox.Show(this, T("Enter a preset name with 1 to 80 printable characters."), Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var profile = CustomPresetProfile.FromSettings(name, _current);
        // A name matching an existing preset, ignoring case in the current culture, replaces that
        // entry at the same index and keeps its Id and favorite flag. Saving "Web" over "web"
        // therefore updates one preset instead of adding a second.
        var existing = _profiles.FirstOrDefault(item => item.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            profile.Id = existing.Id;
            profile.IsFavorite = existing.IsFavorite;
            _profiles[_profiles.IndexOf(existing)] = profile;
        }
        else _profiles.Add(profile);
        Persist();
        RefreshFilter();
        PresetList.SelectedItem = VisibleProfiles.FirstOrDefault(item => item.Id == profile.Id);
        StatusText.Text = T("Preset saved.");
    }
    private void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile profile) return;
        // Changes the shared object in _profiles directly, and stamps the modified time before
        // saving.
        profile.IsFavorite = !profile.IsFavorite;
        profile.ModifiedUtc = DateTimeOffset.UtcNow;
        Persist(); RefreshFilter();
        // With favorites-only on, an unfavorited preset disappears from the view, so the selection
        // ends up empty.
        PresetList.SelectedItem = VisibleProfiles.FirstOrDefault(item => item.Id == profile.Id);
    }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile profile) return;
        if (MessageBox.Show(this, T("Delete preset “{0}”?", profile.Name), T("Delete preset"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _profiles.Remove(profile); Persist(); RefreshFilter();
        StatusText.Text = T("Preset deleted.");
    }
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = T("Import custom preset"), Filter = T("Free Video Converter preset") + "|*.fvcpreset|" + T("All files") + "|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        // An imported preset is appended as is, and no name match replaces an existing entry as it
        // does in SaveCurrent. If Import throws, nothing is added.
        try { _profiles.Add(_service.Import(dialog.FileName)); Persist(); RefreshFilter(); StatusText.Text = T("Preset imported."); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile profile) return;
        // The preset name seeds the file name, and AddExtension adds .fvcpreset when the user
        // types no extension.
        var dialog = new SaveFileDialog { Title = T("Export custom preset"), Filter = T("Free Video Converter preset") + "|*.fvcpreset", DefaultExt = ".fvcpreset", AddExtension = true, FileName = profile.Name };
        if (dialog.ShowDialog(this) != true) return;
        try { CustomPresetService.Export(dialog.FileName, profile); StatusText.Text = T("Preset exported."); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void Apply_Click(object sender, RoutedEventArgs e)
    { if (PresetList.SelectedItem is not CustomPresetProfile profile) return; AppliedProfile = profile; DialogResult = true; }
    private void Persist()
    {
        // Save errors are shown and swallowed, so the calling handler goes on with its next steps.
        try { _service.Save(_profiles); } catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Routes every UI string through the current localization service, passing args for
    /// placeholders such as {0} in the delete prompt.
    /// </summary>
    private static string T(string value, params object[] args) => LocalizationService.Current.Text(value, args);
}
