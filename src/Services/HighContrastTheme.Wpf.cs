/*
 * Switches a WPF window's colours to the system high-contrast brushes and can later put back what
 * was there before. Apply walks the window's logical and visual trees and chooses brushes by
 * element type, using highlight colours inside a selected list item. The first time it changes a
 * property on an element, it records that property's prior state. Each window's records live in a
 * per-window snapshot until high contrast turns off; then Restore writes the records back and the
 * snapshot is discarded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace FreeVideoConverter.Services;

/// <summary>Applies system colours when Windows High Contrast is active, including controls
/// that deliberately use custom brushes in the normal theme.</summary>
internal static class HighContrastTheme
{
    /// <summary>
    /// The weak table keys on the window without keeping it alive, so a closed window's snapshot
    /// can be collected along with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, ThemeSnapshot> Snapshots = new();

    internal static void Apply(Window window)
    {
        if (SystemParameters.HighContrast)
        {
            // GetValue creates a snapshot only on the first high-contrast pass and reuses it
            // afterwards, so the values recorded before any theming survive repeated Apply or
            // Refresh calls.
            Snapshots.GetValue(window, static _ => new ThemeSnapshot()).Apply(window);
            window.InvalidateVisual();
        }
        else if (Snapshots.TryGetValue(window, out var snapshot))
        {
            snapshot.Restore();
            // Removing the snapshot after restoring means the next switch into high contrast
            // records the elements' values afresh.
            Snapshots.Remove(window);
            window.InvalidateVisual();
        }
    }

    internal static void Refresh(Window window)
    {
        if (SystemParameters.HighContrast)
            Apply(window);
    }

    private sealed class ThemeSnapshot
    {
        /// <summary>
        /// Maps each touched element to its changed properties and their state before the first
        /// change; it holds strong references to those elements until Restore clears it.
        /// </summary>
        private readonly Dictionary<DependencyObject, Dictionary<DependencyProperty, PropertySnapshot>> _properties = new();

        internal void Apply(DependencyObject root)
        {
            foreach (var element in Enumerate(root))
                ApplyElement(element);
        }

        internal void Restore()
        {
            foreach (var (target, properties) in _properties)
            {
                foreach (var (property, previous) in properties)
                {
                    try
                    {
                        // When no local value existed, ClearValue drops the value set by
                        // SetCurrentValue, so the style, template or inherited value applies
                        // again. A failure on one property does not stop the rest from being
                        // restored.
                        if (previous.HadLocalValue)
                            target.SetCurrentValue(property, previous.Value);
                        else
                            target.ClearValue(property);
                    }
                    catch { }
                }
            }
            _properties.Clear();
        }

        private void ApplyElement(DependencyObject element)
        {
            // This is computed once for every element. Only the Control, TextBlock, Border and
            // Panel cases use it.
            var selected = IsInsideSelectedListItem(element);
            // The first matching case wins, so the specific control types must stay ahead of the
            // general Control case. For example, a Button takes the ButtonBase case and gets
            // ControlBrush rather than a window background.
            switch (element)
            {
                case Window w:
                    Set(w, Control.BackgroundProperty, SystemColors.WindowBrush);
                    Set(w, Control.ForegroundProperty, SystemColors.WindowTextBrush);
                    break;
                case ListBoxItem item:
                    // Selection is read now, so a later selection change is recoloured only by
                    // another Apply or Refresh.
                    Set(item, Control.BackgroundProperty, item.IsSelected ? SystemColors.HighlightBrush : SystemColors.WindowBrush);
                    Set(item, Control.ForegroundProperty, item.IsSelected ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush);
                    Set(item, Control.BorderBrushProperty, SystemColors.WindowTextBrush);
                    break;
                case MenuItem item:
                    Set(item, Control.BackgroundProperty, SystemColors.MenuBrush);
                    Set(item, Control.ForegroundProperty, SystemColors.MenuTextBrush);
                    Set(item, Control.BorderBrushProperty, SystemColors.MenuTextBrush);
                    break;
                case System.Windows.Controls.Menu item:
                    Set(item, Control.BackgroundProperty, SystemColors.MenuBrush);
                    Set(item, Control.ForegroundProperty, SystemColors.MenuTextBrush);
                    break;
                case ButtonBase item:
                    Set(item, Control.BackgroundProperty, SystemColors.ControlBrush);
                    Set(item, Control.ForegroundProperty, SystemColors.ControlTextBrush);
                    Set(item, Control.BorderBrushProperty, SystemColors.ControlTextBrush);
                    break;
                case TextBoxBase item:
                    Set(item, Control.BackgroundProperty, SystemColors.WindowBrush);
                    Set(item, Control.ForegroundProperty, SystemColors.WindowTextBrush);
                    Set(item, Control.BorderBrushProperty, SystemColors.WindowTextBrush);
                    break;
                case Selector item:
                    Set(item, Control.BackgroundProperty, SystemColors.WindowBrush);
                    Set(item, Control.ForegroundProperty, SystemColors.WindowTextBrush);
                    Set(item, Control.BorderBrushProperty, SystemColors.WindowTextBrush);
                    break;
                case Control item:
                    // A general Control always gets a foreground brush, but its background and
                    // border are replaced only when already visible. This leaves transparent
                    // layering as it is.
                    Set(item, Control.ForegroundProperty, selected ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush);
                    if (HasVisibleBrush(item.Background))
                        Set(item, Control.BackgroundProperty, selected ? SystemColors.HighlightBrush : SystemColors.WindowBrush);
                    if (HasVisibleBrush(item.BorderBrush))
                        Set(item, Control.BorderBrushProperty, SystemColors.WindowTextBrush);
                    break;
                case TextBlock item:
                    Set(item, TextBlock.ForegroundProperty, selected ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush);
                    break;
                case Border item:
                    if (HasVisibleBrush(item.Background))
                        Set(item, Border.BackgroundProperty, selected ? SystemColors.HighlightBrush : SystemColors.WindowBrush);
                    if (HasVisibleBrush(item.BorderBrush))
                        Set(item, Border.BorderBrushProperty, SystemColors.WindowTextBrush);
                    break;
                // A Panel without a visible background matches no case and is left untouched.
                case Panel item when HasVisibleBrush(item.Background):
                    Set(item, Panel.BackgroundProperty, selected ? SystemColors.HighlightBrush : SystemColors.WindowBrush);
                    break;
                case Shape item:
                    if (HasVisibleBrush(item.Fill)) Set(item, Shape.FillProperty, SystemColors.WindowTextBrush);
                    if (HasVisibleBrush(item.Stroke)) Set(item, Shape.StrokeProperty, SystemColors.WindowTextBrush);
                    break;
                case Hyperlink item:
                    Set(item, TextElement.ForegroundProperty, SystemColors.HotTrackBrush);
                    break;
            }
        }

        /// <summary>
        /// Only the first Set for a given element and property records the prior state; later calls
        /// just overwrite the current value. SetCurrentValue changes the effective value without
        /// replacing an existing binding.
        /// </summary>
        private void Set(DependencyObject target, DependencyProperty property, object value)
        {
            if (!_properties.TryGetValue(target, out var properties))
                _properties[target] = properties = new Dictionary<DependencyProperty, PropertySnapshot>();

            if (!properties.ContainsKey(property))
            {
                // ReadLocalValue returns UnsetValue when the property has no local value, which is
                // how HadLocalValue is decided.
                var local = target.ReadLocalValue(property);
                properties[property] = new PropertySnapshot(
                    local != DependencyProperty.UnsetValue,
                    target.GetValue(property));
            }

            try
            {
                target.SetCurrentValue(property, value);
            }
            catch { }
        }

        /// <summary>
        /// A null brush, the shared Transparent brush or a brush with zero opacity counts as not
        /// visible.
        /// </summary>
        private static bool HasVisibleBrush(Brush? brush)
            => brush is not null && brush != Brushes.Transparent && brush.Opacity > 0;

        /// <summary>
        /// The element itself and then its ancestors are checked, and the nearest ListBoxItem
        /// decides. A TextBlock inside a selected item therefore gets HighlightTextBrush.
        /// </summary>
        private static bool IsInsideSelectedListItem(DependencyObject element)
        {
            for (var current = element; current is not null; current = ParentOf(current))
                if (current is ListBoxItem item)
                    return item.IsSelected;
            return false;
        }

        /// <summary>
        /// The visual parent is preferred. Otherwise a FrameworkElement falls back to its logical
        /// parent and then its templated parent, and a content element such as a Hyperlink uses its
        /// logical parent. A null result ends the upward walk.
        /// </summary>
        private static DependencyObject? ParentOf(DependencyObject element)
        {
            if (element is Visual or Visual3D)
                try
                {
                    if (VisualTreeHelper.GetParent(element) is { } visualParent)
                        return visualParent;
                }
                catch { }

            return element switch
            {
                FrameworkElement fe => fe.Parent ?? fe.TemplatedParent,
                FrameworkContentElement fce => fce.Parent,
                _ => null
            };
        }

        /// <summary>
        /// This is a lazy, stack-based traversal over both the logical and the visual tree. The
        /// visited set keeps an element reached through both trees from being yielded twice. Each
        /// element is yielded before its children are pushed, so the caller themes it before the
        /// walk goes deeper.
        /// </summary>
        private static IEnumerable<DependencyObject> Enumerate(DependencyObject root)
        {
            var visited = new HashSet<DependencyObject>();
            var pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!visited.Add(current))
                    continue;
                yield return current;

                try
                {
                    // Logical children can include plain content such as strings, which OfType
                    // filters out.
                    foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                        pending.Push(child);
                }
                catch { }

                // VisualTreeHelper accepts only Visual or Visual3D, so content elements are
                // skipped here.
                if (current is Visual or Visual3D)
                {
                    try
                    {
                        var count = VisualTreeHelper.GetChildrenCount(current);
                        for (var i = 0; i < count; i++)
                            pending.Push(VisualTreeHelper.GetChild(current, i));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Value is the effective value at recording time, taken from GetValue rather than from the
        /// local value alone.
        /// </summary>
        private sealed record PropertySnapshot(bool HadLocalValue, object Value);
    }
}
