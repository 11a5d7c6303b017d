/*
 * A WPF dialog for searching, filtering and picking a conversion preset from built-in and custom
 * entries, with favorite toggling and custom preset import/export. The constructor loads custom
 * profiles, then RebuildCatalog fetches the catalog, marks presets rejected by the optional
 * compatibility check as unavailable, rebuilds the category list and calls RefreshFilters, which
 * refills VisiblePresets and restores a selection by catalog key. The search box, category list
 * and filter check boxes all feed RefreshFilters. Actions that change stored data call
 * RebuildCatalog with the key to reselect. Only an available preset can be committed; that records
 * it as recently used and closes the dialog with a true result.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace FreeVideoConverter;

public partial class PresetBrowserDialog : Window
{
    private readonly PresetCatalogService _catalogService;
    private readonly CustomPresetService _customPresetService;
    private readonly HardwareCapabilities _hardware;
    private readonly ConversionSettings _currentSettings;
    /// <summary>
    /// The same list instance is passed to the catalog, save and import calls, so it is changed in
    /// place rather than replaced: it is cleared and refilled after managing custom presets, and
    /// its profiles are edited when toggling a favorite.
    /// </summary>
    private readonly List<CustomPresetProfile> _customProfiles;
    /// <summary>
    /// When set, presets for which this returns false stay listed but are marked unavailable with a
    /// reason, rather than being hidden.
    /// </summary>
    private readonly Func<ConversionPreset, bool>? _compatibility;
    /// <summary>
    /// The full, unfiltered catalog, replaced on every rebuild; category counts and the status
    /// total come from it.
    /// </summary>
    private IReadOnlyList<PresetDescriptor> _catalog = [];
    /// <summary>
    /// True while RebuildCategories swaps the category list, so the SelectionChanged this raises
    /// does not start a refresh before RebuildCatalog runs its own.
    /// </summary>
    private bool _updatingCategories;

    public ObservableCollection<PresetDescriptor> VisiblePresets { get; } = [];
    public PresetDescriptor? SelectedDescriptor { get; private set; }
    /// <summary>
    /// With nothing selected this falls back to the preset already in the current settings.
    /// </summary>
    public ConversionPreset SelectedPreset => SelectedDescriptor?.Preset ?? _currentSettings.Preset;
    public CustomPresetProfile? SelectedCustomProfile => SelectedDescriptor?.CustomProfile;

    public PresetBrowserDialog(
        HardwareCapabilities hardware,
        ConversionSettings currentSettings,
        PresetCatalogService? catalogService = null,
        CustomPresetService? customPresetService = null,
        Func<ConversionPreset, bool>? compatibility = null)
    {
        _hardware = hardware ?? HardwareCapabilities.None;
        _currentSettings = currentSettings ?? throw new ArgumentNullException(nameof(currentSettings));
        _catalogService = catalogService ?? new PresetCatalogService();
        _customPresetService = customPresetService ?? new CustomPresetService();
        _compatibility = compatibility;
        // Custom profiles must be loaded before the first RebuildCatalog below, which needs them.
        _customProfiles = LoadCustomProfilesFailSafe();

        InitializeComponent();
        // Binding to the window itself lets the XAML reach VisiblePresets.
        DataContext = this;
        ApplyLocalizedText();
        // Starts on the current built-in preset; if that key is not in the visible list,
        // RefreshFilters falls back to the first available preset.
        RebuildCatalog(PresetCatalogService.BuiltInKey(currentSettings.Preset.Id));
        Loaded += (_, _) =>
        {
            // Focus is set once the window has loaded; both logical and keyboard focus go to the
            // search box.
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        };
    }

    private List<CustomPresetProfile> LoadCustomProfilesFailSafe()
    {
        // Only I/O, access and invalid-data failures are absorbed; any other exception still
        // propagates.
        try { return _customPresetService.Load(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A damaged custom-preset file must never prevent all built-in
            // presets from being browsed.
            return [];
        }
    }

    private void ApplyLocalizedText()
    {
        Title = T("Preset browser");
        HeadingText.Text = T("Choose an output preset");
        SubheadingText.Text = T("Search by platform, device, codec, resolution or file-size goal.");
        CategoriesText.Text = T("Categories");
        FavoritesOnlyCheck.Content = T("Favorites only");
        RecentOnlyCheck.Content = T("Recent only");
        ManageCustomButton.Content = T("Custom presets...");
        ImportButton.Content = T("Import...");
        ExportButton.Content = T("Export selected...");
        DetailsHeadingText.Text = T("Preset details");
        FormatHeadingText.Text = T("Container and codecs");
        PictureHeadingText.Text = T("Resolution and frame rate");
        QualityHeadingText.Text = T("Quality behavior");
        SizeHeadingText.Text = T("File-size behavior");
        NoResultsText.Text = T("No presets match these filters.");
        NoResultsHintText.Text = T("Clear the search or choose another category.");
        CancelDialogButton.Content = T("Cancel");
        UsePresetButton.Content = T("Use preset");
        SearchBox.ToolTip = T("Search presets by name, platform, device, codec, resolution, frame rate or size.");
        AutomationProperties.SetName(SearchBox, T("Search presets"));
        AutomationProperties.SetName(PresetList, T("Preset search results"));
    }

    private void RebuildCatalog(string? selectKey)
    {
        // The category chosen before the rebuild is captured so the user's choice survives; with
        // no selection yet, "All presets" is used.
        var previousCategory = (CategoryList.SelectedItem as CategoryChoice)?.Key ?? "All presets";
        _catalog = _catalogService.GetCatalog(_hardware, _customProfiles);
        // Incompatible entries are copied with `with` and marked unavailable, so their details can
        // still be viewed.
        if (_compatibility is not null)
            _catalog = _catalog.Select(value => _compatibility(value.Preset)
                ? value
                : value with
                {
                    IsAvailable = false,
                    AvailabilityReason = T("Unavailable for one or more files in the current queue.")
                }).ToArray();
        // Categories must be rebuilt first because RefreshFilters reads the selected category.
        RebuildCategories(previousCategory);
        RefreshFilters(selectKey);
    }

    private void RebuildCategories(string preferred)
    {
        _updatingCategories = true;
        try
        {
            // The untranslated text serves as the key, and only the label is localized; this entry
            // counts the whole catalog.
            var categories = new List<CategoryChoice>
            {
                new("All presets", T("All presets"), _catalog.Count)
            };
            // Every known category is listed, even one whose count is zero.
            foreach (var category in PresetCategories.All)
            {
                var count = _catalog.Count(value => value.Category == category);
                categories.Add(new CategoryChoice(category, T(category), count));
            }

            var customCount = _catalog.Count(value => value.IsCustom);
            // The custom entry goes right after "All presets" and only while custom presets exist;
            // if the last one is removed while it was selected, the lookup below falls back to the
            // first entry.
            if (customCount > 0)
                categories.Insert(1, new CategoryChoice("Custom presets", T("Custom presets"), customCount));

            CategoryList.ItemsSource = categories;
            CategoryList.SelectedItem = categories.FirstOrDefault(value =>
                value.Key == preferred) ?? categories[0];
        }
        finally { _updatingCategories = false; }
    }

    private void RefreshFilters(string? selectKey = null)
    {
        var selectedCategory = (CategoryList.SelectedItem as CategoryChoice)?.Key;
        var filtered = _catalogService.Search(
            _catalog,
            SearchBox.Text,
            selectedCategory,
            FavoritesOnlyCheck.IsChecked == true,
            RecentOnlyCheck.IsChecked == true);
        // An explicit key wins; otherwise the current selection's key is kept, so typing in the
        // search box keeps the selected preset if it is still visible.
        var keyToSelect = selectKey ?? (PresetList.SelectedItem as PresetDescriptor)?.CatalogKey;

        VisiblePresets.Clear();
        foreach (var value in filtered)
            VisiblePresets.Add(value);

        EmptyResultsPanel.Visibility = VisiblePresets.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        var selected = keyToSelect is null
            ? null
            : VisiblePresets.FirstOrDefault(value => value.CatalogKey == keyToSelect);
        // If the wanted key was filtered out, the first available preset is picked; if none are
        // available, the selection becomes null and the selection handler disables the Use button.
        PresetList.SelectedItem = selected ?? VisiblePresets.FirstOrDefault(value => value.IsAvailable);
        // Counts visible entries against the whole catalog, for example "12 of 40 presets".
        StatusText.Text = T("{0} of {1} presets", VisiblePresets.Count, _catalog.Count);
    }

    private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also runs when RefreshFilters clears and refills the list, so the details panel and
        // buttons follow every rebuild.
        SelectedDescriptor = PresetList.SelectedItem as PresetDescriptor;
        DetailsPanel.DataContext = SelectedDescriptor;
        UsePresetButton.IsEnabled = SelectedDescriptor?.IsAvailable == true;
        // Only custom presets can be exported, matching the guard in Export_Click.
        ExportButton.IsEnabled = SelectedDescriptor?.IsCustom == true;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Handlers can fire while InitializeComponent is still building the controls, before the
        // catalog exists; this guard skips those calls.
        if (!IsInitialized) return;
        RefreshFilters();
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || _updatingCategories) return;
        RefreshFilters();
    }

    private void FilterCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        RefreshFilters();
    }

    private void Favorite_Click(object sender, RoutedEventArgs e)
    {
        // Each favorite button carries its row's descriptor in Tag.
        if (sender is not Button { Tag: PresetDescriptor descriptor }) return;
        try
        {
            // The new state is the inverse of the descriptor's current flag, which is read before
            // the rebuild.
            _catalogService.SetFavorite(descriptor.CatalogKey, !descriptor.IsFavorite);
            // Custom presets also keep the favorite flag in their own profile, so the shared
            // profile list is updated and saved as well.
            if (descriptor.CustomProfile is not null)
            {
                descriptor.CustomProfile.IsFavorite = !descriptor.IsFavorite;
                _customPresetService.Save(_customProfiles);
            }
            RebuildCatalog(descriptor.CatalogKey);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText.Text = T("The favorite could not be saved: {0}", exception.Message);
        }
        // Marking the click handled stops it from bubbling further up the element tree.
        e.Handled = true;
    }

    private void ManageCustom_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CustomPresetDialog(_currentSettings) { Owner = this };
        dialog.ShowDialog();

        // Reload the custom profiles from disk and refresh the visible catalog.
        _customProfiles.Clear();
        // Refilling in place keeps the list instance that the other calls share.
        _customProfiles.AddRange(LoadCustomProfilesFailSafe());
        // A profile applied in the custom preset dialog becomes the selection; otherwise a null
        // key keeps the current selection if it is still visible.
        var key = dialog.AppliedProfile is null
            ? null
            : PresetCatalogService.CustomKey(dialog.AppliedProfile.Id);
        RebuildCatalog(key);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = T("Import custom preset"),
            Filter = T("Free Video Converter preset") + "|*.fvcpreset|" + T("All files") + "|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and anything but true means the user cancelled.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The shared profile list and service are handed over, and the returned profile's id
            // is used to select the imported entry.
            var imported = _catalogService.ImportCustomPreset(dialog.FileName, _customPresetService, _customProfiles);
            RebuildCatalog(PresetCatalogService.CustomKey(imported.Id));
            StatusText.Text = T("Preset imported.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, T("The preset could not be imported: {0}", exception.Message), T("Import custom preset"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedDescriptor?.CustomProfile;
        // Exporting works only on custom presets, so a built-in selection does nothing here.
        if (profile is null) return;

        var dialog = new SaveFileDialog
        {
            Title = T("Export custom preset"),
            Filter = T("Free Video Converter preset") + "|*.fvcpreset",
            DefaultExt = ".fvcpreset",
            AddExtension = true,
            FileName = SafeFileName(profile.Name)
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            PresetCatalogService.ExportCustomPreset(dialog.FileName, profile);
            StatusText.Text = T("Preset exported.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, T("The preset could not be exported: {0}", exception.Message), T("Export custom preset"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UsePreset_Click(object sender, RoutedEventArgs e) => CommitSelection();

    private void PresetList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SelectedDescriptor?.IsAvailable == true)
            CommitSelection();
    }

    private void CommitSelection()
    {
        // This guard is checked again here so the button, double-click and Enter paths all share
        // one rule.
        if (SelectedDescriptor?.IsAvailable != true) return;

        try
        {
            _catalogService.RecordUsed(SelectedDescriptor.CatalogKey);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Recent history is auxiliary. Failing to update it must not revert
            // a deliberate preset choice.
            StatusText.Text = T("The recent-preset history could not be saved: {0}", exception.Message);
        }
        // Setting DialogResult closes the modal dialog; the caller then reads SelectedPreset or
        // SelectedCustomProfile.
        DialogResult = true;
    }

    /// <summary>
    /// PreviewKeyDown tunnels down from the window, so Ctrl+F and Enter are caught even while the
    /// search box or list has focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F
            && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter
            && SelectedDescriptor?.IsAvailable == true)
        {
            CommitSelection();
            e.Handled = true;
        }
    }

    private static string SafeFileName(string value)
    {
        // Removes characters that are invalid in file names and control characters, then trims;
        // for example "  My/Preset?  " becomes "MyPreset", an empty result becomes
        // "custom-preset", and longer names are cut to 80 characters.
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(value.Where(character => !invalid.Contains(character) && !char.IsControl(character)).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "custom-preset" : safe[..Math.Min(safe.Length, 80)];
    }

    /// <summary>
    /// Key stays untranslated and is what the search filter and reselection compare, while Label is
    /// the localized text with its count, such as "Custom presets (3)".
    /// </summary>
    private sealed record CategoryChoice(string Key, string LocalizedName, int Count)
    {
        public string Label => $"{LocalizedName} ({Count})";
    }

    /// <summary>
    /// Looks up the key in the current localization and formats any arguments into it.
    /// </summary>
    private static string T(string key, params object[] args)
        => LocalizationService.Current.Text(key, args);
}
