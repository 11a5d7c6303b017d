/*
 * Applies the saved light or dark palette at start and swaps the first merged resource dictionary
 * for that theme's file on every switch. High contrast is re-applied to open windows after each
 * switch and whenever Windows toggles it, while windows opened later get it as they load.
 */
using System.Windows;

namespace FreeVideoConverter.Services;

/// <summary>Switches the application between its light and dark palettes, restores the saved choice at start,
/// and keeps Windows High Contrast applied to every window.</summary>
public sealed class ThemeService
{
    public static ThemeService Current { get; } = new();

    public event EventHandler? ThemeChanged;

    /// <summary>"Light" or "Dark".</summary>
    public string Mode { get; private set; } = "Light";

    public void Initialize()
    {
        // A class handler reaches every Window as it loads, including windows created after this
        // call.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => HighContrastTheme.Apply((Window)sender)));
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast)) ApplyHighContrast();
        };
        Apply(new AppSettingsService().Load().ThemeMode);
    }

    public void Apply(string mode)
    {
        Mode = string.Equals(mode, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
        // Index 0 must already hold the theme dictionary; replacing only that slot leaves the
        // other merged dictionaries in place.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/{Mode}Theme.xaml")
        };
        ApplyHighContrast();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void ApplyHighContrast()
    {
        foreach (Window window in Application.Current.Windows)
            HighContrastTheme.Apply(window);
    }
}
