/*
 * Turns stream-kind values into localized display text for one-way WPF bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>Инвариантный вид дорожки (Audio/Subtitle) → перевод под выбранную локализацию.</summary>
public sealed class LocalizedStreamKindConverter : IValueConverter
{
    /// <summary>
    /// Audio and Subtitle are looked up by key in the current localization; any other value falls
    /// back to its ToString, and null yields an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value switch
        {
            ExtractableStreamKind.Audio => LocalizationService.Current.Text("Audio"),
            ExtractableStreamKind.Subtitle => LocalizationService.Current.Text("Subtitle"),
            _ => value?.ToString() ?? string.Empty
        };

    /// <summary>
    /// Binding.DoNothing leaves the bound source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
