using System.Windows;

namespace FreeVideoConverter.Controls;

/// <summary>Names the icon a button shows beside its content; the application's button template draws it.</summary>
public static class IconAssist
{
    public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
        "Name", typeof(string), typeof(IconAssist), new FrameworkPropertyMetadata(null));

    public static string? GetName(DependencyObject element) => (string?)element.GetValue(NameProperty);

    public static void SetName(DependencyObject element, string? value) => element.SetValue(NameProperty, value);
}
