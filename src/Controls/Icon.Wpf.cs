/*
 * Draws a named line icon scaled to fit the element's square area, using the foreground colour
 * inherited from its parent. The outlines are parsed and frozen once when the class loads. A
 * change to Kind or Foreground triggers a redraw. OnRender looks the name up ignoring case,
 * centres the largest square that fits, scales the 24-unit grid to that square and strokes the
 * outline with rounded caps.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FreeVideoConverter.Controls;

/// <summary>Draws one of the application's line icons, chosen by name, in the inherited foreground colour.</summary>
public sealed class Icon : FrameworkElement
{
    // Outlines on a 24 x 24 grid, drawn with a 2-unit round pen.
    private static readonly Dictionary<string, Geometry> Geometries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["add"] = "M12,5 V19 M5,12 H19",
        ["plus"] = "M12,5 V19 M5,12 H19",
        ["check"] = "M5,12.5 L10,17.5 L19,7",
        ["close"] = "M6,6 L18,18 M18,6 L6,18",
        ["up"] = "M12,19 V5 M6,11 L12,5 L18,11",
        ["down"] = "M12,5 V19 M6,13 L12,19 L18,13",
        ["play"] = "M8,5 L19,12 L8,19 Z",
        ["pause"] = "M8,5 V19 M16,5 V19",
        ["step-back"] = "M11,6 L5,12 L11,18 M19,6 L13,12 L19,18",
        ["step-forward"] = "M13,6 L19,12 L13,18 M5,6 L11,12 L5,18",
        ["frame-back"] = "M6,5 V19 M18,5 L9,12 L18,19 Z",
        ["frame-forward"] = "M18,5 V19 M6,5 L15,12 L6,19 Z",
        ["undo"] = "M9,14 L4,9 L9,4 M4,9 H14 A6,6 0 0 1 14,21 H11",
        ["redo"] = "M15,14 L20,9 L15,4 M20,9 H10 A6,6 0 0 0 10,21 H13",
        ["refresh"] = "M20,12 A8,8 0 1 1 17.66,6.34 M20,4 V8.5 H15.5",
        ["reset"] = "M4,12 A8,8 0 1 0 6.34,6.34 M4,4 V8.5 H8.5",
        ["rotate"] = "M4,13 A8,8 0 0 1 18,7.5 M19,3 V8 H14 M9,13 H17 V21 H9 Z",
        ["crop"] = "M6,2 V18 H22 M2,6 H18 V22",
        ["delete"] = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16",
        ["folder"] = "M3,5 H10 L12,8 H21 V19 H3 Z",
        ["extract"] = "M12,3 V15 M7,10 L12,15 L17,10 M4,15 V20 H20 V15",
        ["subtitles"] = "M3,5 H21 V19 H3 Z M7,12 H11 M13,12 H17 M7,15.5 H15",
        ["scissors"] = "M3,6 A3,3 0 1 0 9,6 A3,3 0 1 0 3,6 Z M3,18 A3,3 0 1 0 9,18 A3,3 0 1 0 3,18 Z M8.1,8.1 L20,20 M8.1,15.9 L20,4",
        ["combine"] = "M2,8 H10 V16 H2 Z M14,8 H22 V16 H14 Z M10,12 H14"
    }.ToDictionary(entry => entry.Key, entry => (Geometry)Geometry.Parse(entry.Value).GetAsFrozen(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// AffectsRender makes WPF call OnRender again when the name changes. A null name or an unknown
    /// name draws nothing.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(Icon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Sharing TextElement's Foreground with Inherits lets the icon take the colour set on an
    /// enclosing element, such as a button. It falls back to the system control text brush.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(Icon), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public string? Kind
    {
        get => (string?)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Asks for 16 by 16 whatever space is offered. OnRender scales to whatever size the element is
    /// actually arranged at.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(16, 16);

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (Kind is null || !Geometries.TryGetValue(Kind, out var geometry)) return;
        // Uses the shorter side so the icon stays square. For example, 40 by 20 gives size 20, a
        // shift of (10, 0) and a scale of 20/24, about 0.83.
        var size = Math.Min(ActualWidth, ActualHeight);
        // The translate is pushed first, so it applies after the scale: grid points are scaled and
        // then moved into the centred square.
        drawingContext.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        drawingContext.PushTransform(new ScaleTransform(size / 24, size / 24));
        // The pen width of 2 is in grid units, so it scales with the icon. At 16 pixels the stroke
        // is about 1.33 pixels wide.
        drawingContext.DrawGeometry(null, new Pen(Foreground, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, geometry);
        // Pops the two pushed transforms in reverse order, so nothing leaks into later drawing.
        drawingContext.Pop();
        drawingContext.Pop();
    }
}
