using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FreeVideoConverter.Services;

/// <summary>The WPF side of the localization service: translates the texts a window shows.</summary>
public sealed partial class LocalizationService
{
    private static readonly DependencyProperty IsLiveTextProperty = DependencyProperty.RegisterAttached(
        "IsLiveText", typeof(bool), typeof(LocalizationService), new PropertyMetadata(false));

    // The English source of each text Apply has translated, and the text it set, per element and property.
    private readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string Source, string Applied)>> _sources = new();

    /// <summary>Marks a text that the code sets itself, already translated; Apply leaves it alone.</summary>
    public static void MarkLiveText(TextBlock text) => text.SetValue(IsLiveTextProperty, true);

    /// <summary>Shows the translation of <paramref name="english"/> and keeps it as the source the next Apply translates.</summary>
    public void SetLocalizedContent(ContentControl target, string english)
    {
        var text = Text(english);
        target.Content = text;
        _sources.GetOrCreateValue(target)[ContentControl.ContentProperty] = (english, text);
    }

    /// <summary>Translates the fixed texts under <paramref name="root"/>; it can run again after the language
    /// changes or the code has set a text, since each text is translated from its English source.</summary>
    public void Apply(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var element = pending.Pop();
            if (!visited.Add(element)) continue;
            ApplyElement(element);

            foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                pending.Push(child);
            if (element is Visual or Visual3D)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                    pending.Push(VisualTreeHelper.GetChild(element, i));
        }
    }

    private void ApplyElement(DependencyObject element)
    {
        if (element is Window window)
            Translate(window, Window.TitleProperty);

        switch (element)
        {
            case TextBlock text when !(bool)text.GetValue(IsLiveTextProperty):
                // A TextBlock made of inlines is translated run by run.
                if (!LogicalTreeHelper.GetChildren(text).OfType<DependencyObject>().Any())
                    Translate(text, TextBlock.TextProperty);
                break;
            case Run run when !IsInsideLiveText(run):
                Translate(run, Run.TextProperty);
                break;
            case ComboBoxItem { Tag: null }:
                // Without a Tag the item's text is its value.
                break;
            case HeaderedContentControl control:
                Translate(control, HeaderedContentControl.HeaderProperty);
                Translate(control, ContentControl.ContentProperty);
                break;
            case ContentControl control:
                Translate(control, ContentControl.ContentProperty);
                break;
            case HeaderedItemsControl control:
                Translate(control, HeaderedItemsControl.HeaderProperty);
                break;
        }

        Translate(element, ToolTipService.ToolTipProperty);
        Translate(element, AutomationProperties.NameProperty);
        Translate(element, AutomationProperties.HelpTextProperty);
    }

    private static bool IsInsideLiveText(Run run)
    {
        for (DependencyObject? parent = run.Parent; parent is not null; parent = LogicalTreeHelper.GetParent(parent))
            if (parent is TextBlock text)
                return (bool)text.GetValue(IsLiveTextProperty);
        return false;
    }

    private void Translate(DependencyObject element, DependencyProperty property)
    {
        if (element.GetValue(property) is not string current || current.Length == 0 ||
            DependencyPropertyHelper.GetValueSource(element, property).IsExpression)
            return;

        var sources = _sources.GetOrCreateValue(element);
        var source = sources.TryGetValue(property, out var known) && known.Applied == current ? known.Source : current;
        var translated = Text(source);
        sources[property] = (source, translated);
        if (translated != current) element.SetCurrentValue(property, translated);
    }
}
