/*
 * Switches the main window between cut and join modes and keeps button styling, status texts and
 * automation data in step with the current mode and queue size. It also wires keyboard shortcuts
 * and accessibility metadata onto the window's menu and controls. SetMode refuses to switch while
 * editing is disabled or a conversion, online download or disc import is running; otherwise it
 * stores the choice in settings, marks the project dirty and schedules an autosave.
 * InstallKeyboardAccessibility runs once: it registers routed commands with key gestures, moves
 * the File menu items from Click handlers onto those commands, and reapplies help texts whenever
 * the language changes. Tree searches all go through EnumerateDescendants, which walks both
 * logical and visual children.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// True in join mode, false in cut mode; SyncJoinState, UpdateModeUi and
    /// ShouldAutoOpenCutEditor all branch on it.
    /// </summary>
    private bool _joinMode;
    /// <summary>
    /// Makes InstallKeyboardAccessibility a one-time operation, so command bindings and event
    /// handlers are never added twice.
    /// </summary>
    private bool _keyboardAccessibilityInstalled;
    private OnlineSourcePreparationService? _onlineSourcePreparationService;
    private MediaItem? _lastFailedOnlineItem;
    private bool _lastOnlineFailureWasJoin;
    private bool _cancelledDuringOnlinePreparation;
    private string? _lastFailedOnlineLookupUrl;
    private YtDlpReleaseInfo? _pendingToolUpdate;
    private string? _notifiedToolVersion;
    private readonly AppSettings _appSettings;
    private MediaProbeService _probeService;
    private ConversionService _conversionService;
    private OnlineMediaService _onlineMediaService;
    private readonly DiscTitleMediaItemAdapter _discTitleAdapter;
    private CancellationTokenSource? _conversionCancellation;
    /// <summary>
    /// SetMode treats a non-null value here, or in _discImportCancellation, as an operation still
    /// running and refuses to change mode.
    /// </summary>
    private CancellationTokenSource? _onlineDownloadCancellation;
    private CancellationTokenSource? _discImportCancellation;
    private TaskCompletionSource<bool>? _discImportCompletion;
    private bool _closeHandshakeRunning;
    private bool _closeHandshakeComplete;
    /// <summary>
    /// Blocks mode changes and disables all four project commands through
    /// ProjectCommand_CanExecute.
    /// </summary>
    private bool _isConverting;
    private int _formatPage;
    private EncodingRateMode _rateMode;
    private bool _twoPass;
    private JoinStrategy _joinStrategy;
    private bool _pauseAfterCurrent;
    private bool _isJoinConversion;
    private TaskCompletionSource<bool>? _resumeQueueSignal;
    private bool _isLoadingProject;
    private bool _isDirty;
    private string? _currentProjectPath;
    private bool _isClosing;
    private string? _lastOnlineDiagnosticLog;
    private string? _lastOnlineDiagnosticError;
    private readonly RecoveryAutosaveController _recoveryAutosave;

    /// <summary>
    /// Sets the automation accelerator key on the four shortcut menu items, matched by their
    /// visible gesture text, so assistive tools can announce the shortcut; only the first Menu
    /// found in the tree is searched.
    /// </summary>
    internal void PublishCommandAccelerators()
    {
        var menu = EnumerateDescendants(this).OfType<Menu>().FirstOrDefault();
        if (menu is null) return;

        foreach (var item in EnumerateAcceleratorMenuItems(menu))
        {
            if (item.InputGestureText is "Ctrl+N" or "Ctrl+Shift+O" or "Ctrl+S" or "Ctrl+O")
                AutomationProperties.SetAcceleratorKey(item, item.InputGestureText);
        }
    }

    /// <summary>
    /// Depth-first, yielding each parent before its submenu items; only entries that are themselves
    /// MenuItem objects in Items are visited.
    /// </summary>
    private static IEnumerable<MenuItem> EnumerateAcceleratorMenuItems(ItemsControl parent)
    {
        foreach (var item in parent.Items.OfType<MenuItem>())
        {
            yield return item;
            foreach (var child in EnumerateAcceleratorMenuItems(item)) yield return child;
        }
    }

    private void CutterMode_Click(object sender,
        RoutedEventArgs e) => SetMode(false);

    private void JoinerMode_Click(object sender,
        RoutedEventArgs e) => SetMode(true);

    /// <summary>
    /// Returning early when the mode is unchanged keeps a repeated click from marking the project
    /// dirty or rewriting settings.
    /// </summary>
    private void SetMode(bool joinMode)
    {
        if (!_editingEnabled || _isConverting ||
            _onlineDownloadCancellation is not null ||
            _discImportCancellation is not null ||
            _joinMode == joinMode) return;

        _joinMode = joinMode;
        // Stored as the string "join" or "cut" rather than as a bool.
        _appSettings.Mode = joinMode ? "join" : "cut";
        UpdateQueueState();
        _isDirty = true;
        _recoveryAutosave.Schedule();
        SaveSettings();
        // The ready text is overwritten below when the queue is not empty; for example, join mode
        // with three items ends on "Arrange the clips in output order".
        OverallStatusText.Text = T(_joinMode
            ? "Ready — add videos to join"
            : "Ready — add a video to cut");
        if (_mediaItems.Count > 0)
            OverallStatusText.Text = T(_joinMode
                ? "Arrange the clips in output order"
                : "Edit each video to select the part to keep");
        DetailStatusText.Text = T(_joinMode
            ? "Add two or more videos, arrange their order, edit each clip if needed, then join."
            : "Open Edit / Trim, preview the video, then set the exact part to keep.");
    }

    /// <summary>
    /// A join needs a video preset that re-encodes: remux presets and the preset with id "gif" are
    /// excluded.
    /// </summary>
    private static bool IsJoinOutputPreset(ConversionPreset preset) =>
        preset.SupportsVideo && !preset.IsRemux && preset.Id != "gif";

    /// <summary>
    /// The checkbox is only an indicator: it is always disabled and shows whether a join would run,
    /// which needs join mode, at least two items, a join-capable preset and video in every item. A
    /// single audio-only item leaves it unchecked.
    /// </summary>
    private void SyncJoinState()
    {
        // Returns quietly when called before the XAML elements exist.
        if (JoinCheck is null) return;
        JoinCheck.IsEnabled = false;
        JoinCheck.IsChecked = _joinMode && _mediaItems.Count >= 2 &&
            PresetCombo.SelectedItem is ConversionPreset preset &&
            IsJoinOutputPreset(preset) &&
            _mediaItems.All(item => item.HasVideo);
    }

    private void InitializeCutterJoinerMode()
    {
        // Registers the texts whose content changes with the mode as live, then applies the
        // current mode.
        foreach (var text in new[] { ModeNameText, QueueHeaderText, EmptyTitleText, EmptyDescriptionText })
            LocalizationService.MarkLiveText(text);
        UpdateModeUi();
    }

    /// <summary>
    /// Recomputes every mode-dependent visual from _joinMode and the queue count, so it can be
    /// called at any time after initialization.
    /// </summary>
    private void UpdateModeUi()
    {
        if (!IsInitialized || CutterModeButton is null || JoinerModeButton is null ||
            ConvertButton is null) return;

        // Resource references rather than brush values let theme switches restyle the buttons
        // without another call; the selected mode gets the accent brushes and a 2-pixel border,
        // the other a 1-pixel border.
        CutterModeButton.SetResourceReference(BackgroundProperty,
            _joinMode ? "SurfaceBrush" : "AccentSoftBrush");
        CutterModeButton.SetResourceReference(BorderBrushProperty,
            _joinMode ? "LineBrush" : "AccentBrush");
        CutterModeButton.BorderThickness = new Thickness(_joinMode ? 1 : 2);
        JoinerModeButton.SetResourceReference(BackgroundProperty,
            _joinMode ? "AudioSoftBrush" : "SurfaceBrush");
        JoinerModeButton.SetResourceReference(BorderBrushProperty,
            _joinMode ? "AudioInkBrush" : "LineBrush");
        JoinerModeButton.BorderThickness = new Thickness(_joinMode ? 2 : 1);
        // Hidden rather than Collapsed keeps both buttons the same size whichever is selected.
        CutterModeCheck.Visibility = _joinMode ? Visibility.Hidden : Visibility.Visible;
        JoinerModeCheck.Visibility = _joinMode ? Visibility.Visible : Visibility.Hidden;
        CutterModeButton.IsEnabled = _editingEnabled && !_isConverting;
        JoinerModeButton.IsEnabled = _editingEnabled && !_isConverting;

        ModeNameText.Text = T(_joinMode ? "Join mode" : "Cut mode");
        QueueHeaderText.Text = T(_joinMode ? "VIDEOS TO JOIN" : "VIDEOS TO CUT");
        EmptyStateIcon.Kind = _joinMode ? "combine" : "scissors";
        EmptyTitleText.Text = T(_joinMode ? "Add videos to join" : "Add a video to cut");
        EmptyDescriptionText.Text = T(_joinMode
            ? "Add two or more videos, arrange their order, edit each clip if needed, then join."
            : "Open Edit / Trim, preview the video, then set the exact part to keep.");
        JoinHintText.Text = T(!_joinMode
            ? "Edit each video to choose its output range"
            : _mediaItems.Count < 2 ? "Add at least 2 files" : "One output in queue order");
        // The list's automation name and help text mirror the header and hint, so screen readers
        // hear the same wording that is shown.
        AutomationProperties.SetName(MediaList, QueueHeaderText.Text);
        AutomationProperties.SetHelpText(MediaList, JoinHintText.Text);
        AutomationProperties.SetHelpText(CutterModeButton,
            T(_joinMode ? "Select Cut mode" : "Cut mode selected"));
        AutomationProperties.SetHelpText(JoinerModeButton,
            T(_joinMode ? "Join mode selected" : "Select Join mode"));
        // Worked cases: 0 items gives "Add videos"; join with 1 item gives "Add another video";
        // join with 3 gives "Join videos"; cut with 1 gives "Cut video"; cut with 2 gives "Cut
        // videos".
        LocalizationService.Current.SetLocalizedContent(ConvertButton,
            _mediaItems.Count == 0 ? "Add videos" :
            _joinMode ? _mediaItems.Count < 2 ? "Add another video" : "Join videos" :
            _mediaItems.Count == 1 ? "Cut video" : "Cut videos");
        // The plus icon appears exactly where the label asks for more files, that is with an empty
        // queue or fewer than two items in join mode.
        IconAssist.SetName(ConvertButton,
            _mediaItems.Count == 0 || _joinMode && _mediaItems.Count < 2 ? "plus" :
            _joinMode ? "combine" : "scissors");
    }

    /// <summary>
    /// Opens the cut editor automatically only when a single file was requested and a single item
    /// was added in cut mode, while the window is loaded and idle; project loads and diagnostic
    /// mode never trigger it.
    /// </summary>
    private bool ShouldAutoOpenCutEditor(IReadOnlyList<MediaItem> addedItems,
        int requestedCount)
    {
        if (_joinMode || _isLoadingProject || App.IsDiagnosticMode || !IsLoaded ||
            _isClosing || _isConverting || requestedCount != 1 || addedItems.Count != 1)
            return false;
        var item = addedItems[0];
        // The item must be a local, editable video, and still-image extensions are rejected
        // case-insensitively, so "photo.PNG" returns false.
        return item is {HasVideo: true, IsOnlineSource: false, CanEditSource: true} &&
            !new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff" }
                .Contains(Path.GetExtension(addedItems[0].FilePath),
                    StringComparer.OrdinalIgnoreCase);
    }

    internal void InstallKeyboardAccessibility()
    {
        if (_keyboardAccessibilityInstalled) return;
        _keyboardAccessibilityInstalled = true;

        // All four commands share ProjectCommand_CanExecute, so they are disabled together while
        // converting.
        CommandBindings.Add(new CommandBinding(
            NewProjectCommand,
            NewProjectCommand_Executed,
            ProjectCommand_CanExecute));
        CommandBindings.Add(new CommandBinding(
            OpenProjectCommand,
            OpenProjectCommand_Executed,
            ProjectCommand_CanExecute));
        CommandBindings.Add(new CommandBinding(
            SaveProjectCommand,
            SaveProjectCommand_Executed,
            ProjectCommand_CanExecute));
        CommandBindings.Add(new CommandBinding(
            AddMediaCommand,
            AddMediaCommand_Executed,
            ProjectCommand_CanExecute));
        // Ctrl+O adds media, while opening a project needs Ctrl+Shift+O.
        InputBindings.Add(new KeyBinding(NewProjectCommand, Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(OpenProjectCommand, Key.O,
            ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(SaveProjectCommand, Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(AddMediaCommand, Key.O, ModifierKeys.Control));

        BindFileMenuCommands();
        ConfigureAccessibilityMetadata();
        ReplaceAboutMessageWithAccessibleWindow();
        LocalizationService.Current.LanguageChanged += Localization_LanguageChanged;
        Unloaded += KeyboardAccessibility_Unloaded;
        // Refreshes the high-contrast theme whenever list containers are generated or the
        // selection changes, so newly shown rows pick up the theme too.
        MediaList.ItemContainerGenerator.StatusChanged +=
            (_, _) => HighContrastTheme.Refresh(this);
        MediaList.SelectionChanged += (_, _) => HighContrastTheme.Refresh(this);

        // At application-idle priority, after startup work, the Add video button gets focus, but
        // only if the window is active and nothing else already holds keyboard focus.
        Dispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Action(() =>
            {
                if (!IsActive || Keyboard.FocusedElement is not null) return;
                FindDescendant<Button>(this,
                    candidate => AutomationProperties.GetAutomationId(candidate) == "AddVideoButton")?.Focus();
            }));
    }

    /// <summary>
    /// The command name is the text with spaces removed, for example "New project" becomes
    /// "Newproject"; the gesture is attached to the command itself.
    /// </summary>
    private static RoutedUICommand CreateCommand(string text,
        Key key,
        ModifierKeys modifiers) =>
        new(text, text.Replace(" ", string.Empty, StringComparison.Ordinal),
            typeof(MainWindow), [new KeyGesture(key, modifiers)]);

    private void ProjectCommand_CanExecute(object sender,
        CanExecuteRoutedEventArgs e)
    {
        // Marking the event handled stops it from routing on to other bindings.
        e.CanExecute = !_isConverting;
        e.Handled = true;
    }

    /// <summary>
    /// Detects whether NewProject_Click actually cleared the queue by watching for a Reset change,
    /// and announces the new project only in that case.
    /// </summary>
    private void NewProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var resetCompleted = false;
        var handler = new NotifyCollectionChangedEventHandler((_, args) =>
            resetCompleted |= args.Action == NotifyCollectionChangedAction.Reset);
        _mediaItems.CollectionChanged += handler;
        try
        {
            NewProject_Click(sender, e);
        }
        finally
        {
            // Removing the temporary handler in finally keeps it from staying attached when
            // NewProject_Click throws.
            _mediaItems.CollectionChanged -= handler;
        }

        if (resetCompleted) AnnounceNewProjectAfterLocalization();
        e.Handled = true;
    }

    private void OpenProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        OpenProject_Click(sender, e);
        e.Handled = true;
    }

    private void SaveProjectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SaveProject_Click(sender, e);
        e.Handled = true;
    }

    private void AddMediaCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AddFiles_Click(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Menu items are identified by their gesture text, so changing that text in XAML unbinds them
    /// from their commands.
    /// </summary>
    private void BindFileMenuCommands()
    {
        var menu = FindDescendant<Menu>(this, _ => true);
        if (menu is null) return;

        foreach (var item in EnumerateMenuItems(menu))
        {
            switch (item.InputGestureText)
            {
                case "Ctrl+N":
                    // Detaching the Click handler keeps the action from running twice, once from
                    // Click and once from the command.
                    item.Click -= NewProject_Click;
                    ConfigureMenuCommand(item, NewProjectCommand, "NewProjectMenuItem", "New project");
                    break;
                case "Ctrl+Shift+O":
                    item.Click -= OpenProject_Click;
                    ConfigureMenuCommand(item, OpenProjectCommand, "OpenProjectMenuItem", "Open project");
                    break;
                case "Ctrl+S":
                    item.Click -= SaveProject_Click;
                    ConfigureMenuCommand(item, SaveProjectCommand, "SaveProjectMenuItem", "Save project");
                    break;
                case "Ctrl+O":
                    item.Click -= AddFiles_Click;
                    ConfigureMenuCommand(item, AddMediaCommand, "AddMediaMenuItem", "Add media...");
                    break;
            }
        }
    }

    private void ConfigureMenuCommand(MenuItem item,
        ICommand command,
        string automationId,
        string helpKey)
    {
        item.Command = command;
        // Targeting the window routes the command to the CommandBindings added in
        // InstallKeyboardAccessibility, wherever focus is.
        item.CommandTarget = this;
        AutomationProperties.SetAutomationId(item, automationId);
        // Clears the access key while the help text is set to the localized command description.
        AutomationProperties.SetAccessKey(item, string.Empty);
        AutomationProperties.SetHelpText(item, T(helpKey));
    }

    /// <summary>
    /// Runs again after each language change so that every help text is localized anew through T.
    /// </summary>
    private void ConfigureAccessibilityMetadata()
    {
        var menu = FindDescendant<Menu>(this, _ => true);
        if (menu is not null)
        {
            foreach (var item in EnumerateMenuItems(menu))
            {
                var help = AutomationProperties.GetAutomationId(item) switch
                {
                    "NewProjectMenuItem" => "New project",
                    "OpenProjectMenuItem" => "Open project",
                    "SaveProjectMenuItem" => "Save project",
                    "AddMediaMenuItem" => "Add media...",
                    _ => null
                };
                if (help is not null) AutomationProperties.SetHelpText(item, T(help));
            }
        }

        // Controls are looked up by automation id; ids that are not in this table are left
        // unchanged.
        var helpTexts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AddVideoButton"] = "Add video files",
            ["AddAudioButton"] = "Add audio files",
            ["AddDvdButton"] = "Add DVD or Blu-ray",
            ["AddPhotoButton"] = "Add photos",
            ["AddUrlButton"] = "Add online video URL",
            ["MediaQueue"] = "Media queue",
            ["PreviousFormatsButton"] = "Previous output formats",
            ["NextFormatsButton"] = "Next output formats",
            ["PauseQueueButton"] = "Pause after current file",
            ["RetryFailedJobsButton"] = "Retry failed jobs",
            ["PreviewOutputSampleButton"] = "Preview output sample",
            ["BrowsePresetsButton"] = "Browse presets...",
            ["OutputSettingsButton"] = "Output settings",
            ["CancelConversionButton"] = "Cancel",
            ["StartConversionButton"] = "Convert"
        };
        foreach (var element in EnumerateDescendants(this).OfType<FrameworkElement>())
        {
            var id = AutomationProperties.GetAutomationId(element);
            if (helpTexts.TryGetValue(id, out var help)) AutomationProperties.SetHelpText(element, T(help));
        }

        AutomationProperties.SetHelpText(OverallStatusText, T("Ready — add files to begin"));
        // Overall status changes are announced assertively, interrupting speech, while detail
        // changes use the polite setting and wait their turn.
        AutomationProperties.SetLiveSetting(OverallStatusText, AutomationLiveSetting.Assertive);
        AutomationProperties.SetHelpText(DetailStatusText, T("All processing stays on this computer."));
        AutomationProperties.SetLiveSetting(DetailStatusText, AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// Swaps the About item's Click handler so that it opens AboutWindow as a modal dialog owned by
    /// this window.
    /// </summary>
    private void ReplaceAboutMessageWithAccessibleWindow()
    {
        var about = FindDescendant<MenuItem>(this,
            item => AutomationProperties.GetAutomationId(item) == "AboutMenuItem");
        if (about is null) return;
        about.Click -= About_Click;
        about.Click += AccessibleAbout_Click;
        AutomationProperties.SetHelpText(about, BrandingService.Current.AboutTitle);
    }

    private void AccessibleAbout_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private void Localization_LanguageChanged(object? sender, EventArgs e)
    {
        ConfigureAccessibilityMetadata();
    }

    /// <summary>
    /// Unsubscribes from the LocalizationService event and removes this handler itself, so the
    /// unload cleanup runs only once.
    /// </summary>
    private void KeyboardAccessibility_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Current.LanguageChanged -= Localization_LanguageChanged;
        Unloaded -= KeyboardAccessibility_Unloaded;
    }

    private static IEnumerable<MenuItem> EnumerateMenuItems(ItemsControl parent)
    {
        foreach (var item in parent.Items.OfType<MenuItem>())
        {
            yield return item;
            foreach (var child in EnumerateMenuItems(item)) yield return child;
        }
    }

    /// <summary>
    /// Iterative depth-first walk over both logical and visual children. The visited set stops
    /// elements that appear in both trees from being yielded twice. Because the walk is lazy, a
    /// caller using FirstOrDefault stops as soon as it finds a match.
    /// </summary>
    internal static IEnumerable<DependencyObject> EnumerateDescendants(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current)) continue;
            yield return current;
            // Exceptions while reading children are swallowed, so that branch is skipped and the
            // rest of the walk goes on.
            try
            {
                foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                    pending.Push(child);
            }
            catch
            {
            }

            // VisualTreeHelper only accepts Visual or Visual3D, so other nodes are searched
            // through their logical children only.
            if (current is Visual or Visual3D)
            {
                try
                {
                    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                        pending.Push(VisualTreeHelper.GetChild(current, i));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the first match in EnumerateDescendants order, or null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool> predicate)
        where T : DependencyObject =>
        EnumerateDescendants(root).OfType<T>().FirstOrDefault(predicate);

    internal void AnnounceNewProjectAfterLocalization()
    {
        // ContextIdle priority defers these texts until higher-priority dispatcher work, such as
        // layout and rendering, has finished.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            OverallStatusText.Text = T("New project");
            DetailStatusText.Text = T("Drop media here or choose Add files.");
        }));
    }
}
