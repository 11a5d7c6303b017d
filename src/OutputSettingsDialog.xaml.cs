/*
 * Presents the output-conversion settings in a modal window and returns the user's choices through
 * read-only properties that read the controls' current state. The constructor seeds every control
 * from its arguments. Changing the preset enables or disables the video controls and applies
 * preset defaults. Changing the rate mode switches between the quality and bitrate panels and
 * constrains the two-pass and hardware options. Complete checks the folder and numeric fields
 * before setting ConvertRequested and DialogResult. Localization is applied at construction and on
 * Loaded, and reapplied whenever the service raises LanguageChanged until the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    /// <summary>
    /// Output-settings dialog. Also used as the per-job settings override editor
    /// (jobMode = true): the save button becomes the default button and the
    /// "Convert now" button is hidden.
    /// </summary>
    public partial class OutputSettingsDialog : Window
    {
        /// <summary>
        /// Kept so LocalizationService_LanguageChanged can re-translate the convert button's label;
        /// _jobMode plays the same role for the save button.
        /// </summary>
        private readonly bool _emphasizeConvert;
        private readonly bool _jobMode;

        public ConversionPreset SelectedPreset => (ConversionPreset)PresetCombo.SelectedItem;
        public string OutputFolder => OutputFolderText.Text.Trim();
        public string Resolution => SelectedContent(ResolutionCombo);
        public string FrameRate => SelectedContent(FrameRateCombo);
        public string AudioBitrate => SelectedContent(AudioBitrateCombo);
        public int Quality => (int)QualitySlider.Value;
        public bool UseHardwareAcceleration => HardwareCheck.IsChecked == true;
        public bool PreserveMetadata => MetadataCheck.IsChecked == true;
        public bool PreserveAllTracks => TracksCheck.IsChecked == true;
        /// <summary>
        /// Parses the selected item's Tag, falling back to its Content, as an enum name; text that
        /// does not parse yields Auto. RateMode and JoinStrategy follow the same pattern with their
        /// own defaults.
        /// </summary>
        public HdrHandling HdrHandling => Enum.TryParse(SelectedContent(HdrCombo), out HdrHandling h) ? h : HdrHandling.Auto;
        public EncodingRateMode RateMode => Enum.TryParse(SelectedContent(RateModeCombo), out EncodingRateMode m) ? m : EncodingRateMode.Quality;
        /// <summary>
        /// Text that is not a positive integer falls back to the default. For example, "abc" or "0"
        /// gives 4000, while " 2500 " gives 2500. TargetSizeMb works the same way with 700.
        /// </summary>
        public int VideoBitrateKbps => ParsePositive(VideoBitrateText.Text, 4000);
        public int TargetSizeMb => ParsePositive(TargetSizeText.Text, 700);
        public bool TwoPass => TwoPassCheck.IsChecked == true;
        public JoinStrategy JoinStrategy => Enum.TryParse(SelectedContent(JoinStrategyCombo), out JoinStrategy j) ? j : JoinStrategy.Auto;

        /// <summary>
        /// True when the user asked to convert immediately (primary button / Ctrl+Enter).
        /// </summary>
        public bool ConvertRequested { get; private set; }

        public OutputSettingsDialog(
            IReadOnlyList<ConversionPreset> presets,
            ConversionPreset selectedPreset,
            string outputFolder,
            string resolution,
            string frameRate,
            string audioBitrate,
            int quality,
            bool useHardware,
            bool preserveMetadata,
            bool preserveAllTracks,
            HdrHandling hdrHandling,
            bool emphasizeConvert,
            EncodingRateMode rateMode = EncodingRateMode.Quality,
            int videoBitrateKbps = 4000,
            int targetSizeMb = 700,
            bool twoPass = false,
            JoinStrategy joinStrategy = JoinStrategy.Auto,
            bool jobMode = false)
        {
            // Both flags are stored before any control is built, so every later handler can read
            // them.
            _emphasizeConvert = emphasizeConvert;
            _jobMode = jobMode;
            InitializeComponent();
            PresetCombo.ItemsSource = presets;
            // The values set after this line follow the preset selection, so they override any
            // preset defaults applied when the selection changes.
            PresetCombo.SelectedItem = selectedPreset;
            OutputFolderText.Text = outputFolder;
            SelectComboByContent(ResolutionCombo, resolution, 0);
            SelectComboByContent(FrameRateCombo, frameRate, 0);
            // When no item matches, index 2 is used instead of the first item.
            SelectComboByContent(AudioBitrateCombo, audioBitrate, 2);
            QualitySlider.Value = quality;
            HardwareCheck.IsChecked = useHardware;
            MetadataCheck.IsChecked = preserveMetadata;
            TracksCheck.IsChecked = preserveAllTracks;
            SelectComboByContent(HdrCombo, hdrHandling.ToString(), 0);
            SelectComboByContent(RateModeCombo, rateMode.ToString(), 0);
            // Out-of-range inputs are pulled into range before display. For example, 50 shows as
            // "100" and 300000 shows as "200000".
            VideoBitrateText.Text = Math.Clamp(videoBitrateKbps, 100, 200_000).ToString();
            TargetSizeText.Text = Math.Clamp(targetSizeMb, 1, 1_000_000).ToString();
            TwoPassCheck.IsChecked = twoPass;
            SelectComboByContent(JoinStrategyCombo, joinStrategy.ToString(), 0);
            // Runs after all values are set, so the final rate mode decides the controls. A
            // non-Quality mode clears the hardware check set above, and an unsupported two-pass is
            // unchecked.
            UpdateRateModeUi();
            ConvertNowButton.Content = emphasizeConvert ? "Convert now" : "Save & convert";

            // In job mode the save button takes the primary style and the convert button is
            // hidden, which also disables Ctrl+Enter.
            if (jobMode)
            {
                ConvertNowButton.Visibility = Visibility.Collapsed;
                SaveSettingsButton.Content = "Save job settings";
                SaveSettingsButton.Style = (Style)FindResource("PrimaryButton");
            }

            // Exactly one button is the default, so pressing Enter saves in job mode and converts
            // otherwise.
            ConvertNowButton.IsDefault = !jobMode;
            SaveSettingsButton.IsDefault = jobMode;

            // Applied now for the initial content and again on Loaded, once the visual tree is
            // complete.
            LocalizationService.Current.Apply(this);
            Loaded += (_, _) =>
            {
                LocalizationService.Current.Apply(this);
                PresetCombo.Focus();
            };
            LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
            // Detaching on close stops the shared service from keeping a reference to the closed
            // window.
            Closed += (_, _) => LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that leave no preset selected.
            if (PresetCombo.SelectedItem is not ConversionPreset preset) return;

            PresetDescriptionText.Text = preset.LocalizedDescription;
            AutomationProperties.SetItemStatus(PresetCombo, PresetDescriptionText.Text);
            bool videoCapable = preset.SupportsVideo && !preset.IsRemux;
            ResolutionCombo.IsEnabled = videoCapable;
            FrameRateCombo.IsEnabled = videoCapable;
            QualitySlider.IsEnabled = videoCapable;
            // Hardware acceleration is offered only for a video-capable preset whose encoder is
            // one of these three software encoders.
            HardwareCheck.IsEnabled = videoCapable && preset.VideoEncoder is "libx264" or "libx265" or "libaom-av1";
            HdrCombo.IsEnabled = videoCapable;
            RateModeCombo.IsEnabled = videoCapable;
            UpdateRateModeUi();
            // A default of zero or less keeps the current slider value. The audio default is
            // matched as text, so 192 selects "192 kbps".
            if (preset.DefaultQuality > 0) QualitySlider.Value = preset.DefaultQuality;
            if (preset.DefaultAudioBitrate > 0) SelectComboByContent(AudioBitrateCombo, preset.DefaultAudioBitrate + " kbps", 2);
            // A preset default of "Same as source" leaves the current selection untouched.
            if (preset.DefaultResolution != "Same as source") SelectComboByContent(ResolutionCombo, preset.DefaultResolution, 0);
            if (preset.DefaultFrameRate != "Same as source") SelectComboByContent(FrameRateCombo, preset.DefaultFrameRate, 0);
        }

        private void RateModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => UpdateRateModeUi();

        private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
        {
            LocalizationService.Current.Apply(this);
            if (PresetCombo.SelectedItem is ConversionPreset preset)
                PresetDescriptionText.Text = preset.LocalizedDescription;
            // Button labels are set in code rather than by Apply, so they are re-translated here
            // from their source strings.
            ConvertNowButton.Content = LocalizationService.Current.Text(_emphasizeConvert ? "Convert now" : "Save & convert");
            if (_jobMode)
                SaveSettingsButton.Content = LocalizationService.Current.Text("Save job settings");
        }

        private void UpdateRateModeUi()
        {
            // Returns early when the panels are not yet created, as when a selection handler fires
            // during InitializeComponent.
            if (QualityPanel is null || BitratePanel is null) return;
            var mode = RateMode;
            QualityPanel.Visibility = mode == EncodingRateMode.Quality ? Visibility.Visible : Visibility.Collapsed;
            BitratePanel.Visibility = mode == EncodingRateMode.Quality ? Visibility.Collapsed : Visibility.Visible;
            // TargetSize shows the bitrate panel and the target-size panel together, but the
            // bitrate box is editable only in AverageBitrate mode.
            TargetSizePanel.Visibility = mode == EncodingRateMode.TargetSize ? Visibility.Visible : Visibility.Collapsed;
            VideoBitrateText.IsEnabled = mode == EncodingRateMode.AverageBitrate;
            bool presetSupportsTwoPass = PresetCombo.SelectedItem is ConversionPreset p
                                         && FfmpegCommandBuilder.SupportsTwoPassPreset(p);
            // Target-size encoding with a two-pass-capable preset forces two-pass on and locks the
            // box.
            bool sizeTargetLocksTwoPass = mode == EncodingRateMode.TargetSize && presetSupportsTwoPass;
            TwoPassCheck.Visibility = mode != EncodingRateMode.Quality && presetSupportsTwoPass
                ? Visibility.Visible : Visibility.Collapsed;
            if (sizeTargetLocksTwoPass)
            {
                TwoPassCheck.IsChecked = true;
                TwoPassCheck.IsEnabled = false;
            }
            else
            {
                TwoPassCheck.IsEnabled = mode != EncodingRateMode.Quality && presetSupportsTwoPass;
                // A disabled box is also unchecked, so TwoPass never reports true for a mode or
                // preset that cannot use it.
                if (!TwoPassCheck.IsEnabled) TwoPassCheck.IsChecked = false;
            }
            // Force software encoding in bitrate modes.
            HardwareCheck.IsEnabled = mode == EncodingRateMode.Quality && PresetCombo.SelectedItem is ConversionPreset p2
                                     && p2.SupportsVideo && !p2.IsRemux
                                     && p2.VideoEncoder is "libx264" or "libx265" or "libaom-av1";
            // Clearing the check here means UseHardwareAcceleration reads false in both bitrate
            // modes.
            if (mode != EncodingRateMode.Quality) HardwareCheck.IsChecked = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels before any shortcut is checked. Each shortcut requires Control alone,
            // so Ctrl+Shift+S does nothing.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; return; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.B)
            {
                Browse_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                Complete(convert: false);
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter && ConvertNowButton.Visibility == Visibility.Visible)
            {
                Complete(convert: true);
                e.Handled = true;
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = LocalizationService.Current.Text("Choose output folder"),
                InitialDirectory = Directory.Exists(OutputFolderText.Text)
                    ? OutputFolderText.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            };
            if (dialog.ShowDialog(this) == true) OutputFolderText.Text = dialog.FolderName;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
            => Complete(convert: false);

        private void Convert_Click(object sender, RoutedEventArgs e)
            => Complete(convert: true);

        private void Cancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        private void Complete(bool convert)
        {
            // Validation stops at the first failure, shows a message and puts focus on the
            // offending field without closing the dialog.
            if (string.IsNullOrWhiteSpace(OutputFolderText.Text))
            {
                MessageBox.Show(this, LocalizationService.Current.Text("Choose an output folder."), LocalizationService.Current.Text("Output settings"), MessageBoxButton.OK, MessageBoxImage.Information);
                OutputFolderText.Focus();
                return;
            }
            try
            {
                // This succeeds when the folder already exists. Any exception, such as an invalid
                // path or denied access, becomes the warning below.
                Directory.CreateDirectory(OutputFolderText.Text.Trim());
            }
            catch (Exception)
            {
                MessageBox.Show(this, LocalizationService.Current.Text("The selected output folder could not be created or opened."), LocalizationService.Current.Text("Output folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
                OutputFolderText.Focus();
                return;
            }
            // Each numeric field is checked only in the mode that uses it, so an invalid target
            // size does not block AverageBitrate mode.
            if (RateMode == EncodingRateMode.AverageBitrate && !IsPositive(VideoBitrateText.Text))
            {
                MessageBox.Show(this, LocalizationService.Current.Text("Video bitrate must be a positive number."), LocalizationService.Current.Text("Output settings"), MessageBoxButton.OK, MessageBoxImage.Information);
                VideoBitrateText.Focus(); VideoBitrateText.SelectAll();
                return;
            }
            if (RateMode == EncodingRateMode.TargetSize && !IsPositive(TargetSizeText.Text))
            {
                MessageBox.Show(this, LocalizationService.Current.Text("Target size must be a positive number."), LocalizationService.Current.Text("Output settings"), MessageBoxButton.OK, MessageBoxImage.Information);
                TargetSizeText.Focus(); TargetSizeText.SelectAll();
                return;
            }
            // Set before DialogResult, because assigning DialogResult closes the window and the
            // caller then reads this property.
            ConvertRequested = convert;
            DialogResult = true;
        }

        /// <summary>
        /// Prefers the item's Tag over its visible Content, so a translated label does not change
        /// the value. Without a selected ComboBoxItem it falls back to the combo's text.
        /// </summary>
        private static string SelectedContent(ComboBox combo)
            => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
               ?? (combo.SelectedItem as ComboBoxItem)?.Content?.ToString()
               ?? combo.Text;

        private static void SelectComboByContent(ComboBox combo, string content, int fallback)
        {
            // Matches Tag or Content case-insensitively, so "auto" selects an item tagged "Auto".
            var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x =>
                string.Equals(x.Tag?.ToString(), content, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase));
            // The fallback index is clamped to the item count. For example, a fallback of 2 in a
            // two-item list selects index 1.
            combo.SelectedItem = item ?? combo.Items[Math.Clamp(fallback, 0, combo.Items.Count - 1)];
        }

        /// <summary>
        /// Surrounding spaces are ignored, while negative, zero, non-numeric or overflowing text
        /// returns false. For example, " 12 " is true and "-5" is false.
        /// </summary>
        private static bool IsPositive(string value)
            => int.TryParse(value.Trim(), out int n) && n > 0;

        private static int ParsePositive(string value, int fallback)
            => IsPositive(value) ? int.Parse(value.Trim()) : fallback;
    }
}
