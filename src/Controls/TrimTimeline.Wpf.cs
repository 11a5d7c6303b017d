/*
 * Shows a seek bar whose kept range lies between two thumbs, plus a playhead, and keeps all values
 * clamped so that 0 ≤ lower ≤ upper ≤ Maximum and 0 ≤ position ≤ Maximum. A press near a thumb
 * starts a range drag. A press anywhere else starts a playhead drag and jumps the playhead to that
 * point. Mouse capture keeps the drag alive until the button is released or capture is lost. The
 * value setters share one path that redraws and can raise ValuesChanged. The playhead drag is also
 * bracketed by PositionDragStarted and PositionDragCompleted, and a range drag only by
 * RangeDragStarted.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FreeVideoConverter.Controls;

/// <summary>
/// Position is reported by SetPosition and playhead drags. Range is reported by LowerValue,
/// UpperValue and SetRange, even when SetRange also moves the playhead.
/// </summary>
public enum TimelineChangedKind
{
    Position,
    Range
}

public sealed class TimelineChangedEventArgs(TimelineChangedKind kind) : EventArgs
{
    public TimelineChangedKind Kind { get; } = kind;
}

/// <summary>A time line from 0 to <see cref="Maximum"/> seconds with the kept range between two thumbs
/// and a playhead that can be clicked or dragged.</summary>
public sealed class TrimTimeline : FrameworkElement
{
    /// <summary>
    /// Horizontal margin in pixels on each side, so the thumbs at 0 and Maximum are not clipped.
    /// </summary>
    private const double Inset = 6;
    /// <summary>
    /// A press within this many pixels of a thumb grabs the thumb instead of seeking.
    /// </summary>
    private const double GrabDistance = 8;

    private enum DragPart { None, Lower, Upper, Position }

    private double _maximum = 1;
    private double _lower;
    private double _upper = 1;
    private double _position;
    private DragPart _drag;

    public event EventHandler<TimelineChangedEventArgs>? ValuesChanged;
    public event EventHandler? PositionDragStarted;
    public event EventHandler? PositionDragCompleted;
    public event EventHandler? RangeDragStarted;

    public double Maximum
    {
        get => _maximum;
        set
        {
            // Negative values become 0. The other values are then only lowered, in order, to keep
            // the bounds. No event is raised here, only a redraw.
            _maximum = Math.Max(0, value);
            _upper = Math.Min(_upper, _maximum);
            _lower = Math.Min(_lower, _upper);
            _position = Math.Min(_position, _maximum);
            InvalidateVisual();
        }
    }

    public double LowerValue
    {
        get => _lower;
        set
        {
            // Cannot pass the upper thumb, so dragging the lower thumb right stops where the upper
            // one sits.
            _lower = Math.Clamp(value, 0, _upper);
            Changed(TimelineChangedKind.Range, true);
        }
    }

    public double UpperValue
    {
        get => _upper;
        set
        {
            // Cannot go below the lower thumb or beyond Maximum.
            _upper = Math.Clamp(value, _lower, _maximum);
            Changed(TimelineChangedKind.Range, true);
        }
    }

    public double Position
    {
        get => _position;
        set => SetPosition(value, true);
    }

    public bool IsPositionDragging => _drag == DragPart.Position;

    public void SetRange(double lower, double upper, double position, bool raiseEvents)
    {
        // Lower is clamped first, and upper is then bounded by the new lower. For example, with
        // Maximum 100, (80, 50, 120) gives lower 80, upper 80 and position 100. Position is kept
        // within the time line but not within the range.
        _lower = Math.Clamp(lower, 0, _maximum);
        _upper = Math.Clamp(upper, _lower, _maximum);
        _position = Math.Clamp(position, 0, _maximum);
        Changed(TimelineChangedKind.Range, raiseEvents);
    }

    public void SetPosition(double position, bool raiseEvents)
    {
        _position = Math.Clamp(position, 0, _maximum);
        Changed(TimelineChangedKind.Position, raiseEvents);
    }

    private void Changed(TimelineChangedKind kind, bool raiseEvents)
    {
        InvalidateVisual();
        if (raiseEvents) ValuesChanged?.Invoke(this, new TimelineChangedEventArgs(kind));
    }

    /// <summary>
    /// Kept at least 1 pixel, so ToValue never divides by zero when the element is narrower than
    /// twice the inset.
    /// </summary>
    private double TrackWidth => Math.Max(1, ActualWidth - 2 * Inset);

    /// <summary>
    /// For example, a width of 212 gives a track of 200. With Maximum 100, a value of 25 maps to 6
    /// + 0.25 × 200 = 56. A Maximum of 0 puts every value at the left inset.
    /// </summary>
    private double ToX(double value) => Inset + (_maximum > 0 ? value / _maximum : 0) * TrackWidth;

    /// <summary>
    /// The inverse of ToX, clamped so that a pointer outside the track gives 0 or Maximum.
    /// </summary>
    private double ToValue(double x) => Math.Clamp((x - Inset) / TrackWidth, 0, 1) * _maximum;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var x = e.GetPosition(this).X;
        double lowerDistance = Math.Abs(x - ToX(_lower)), upperDistance = Math.Abs(x - ToX(_upper));
        // With thumbs at 56 and 156, a press at 60 is 4 pixels from the lower thumb and grabs it,
        // while a press at 100 is more than 8 from both and seeks. When the thumbs overlap, a
        // press at or left of them takes the lower thumb and a press right of them takes the upper
        // one, so they can be pulled apart either way.
        _drag = Math.Min(lowerDistance, upperDistance) > GrabDistance ? DragPart.Position
            : lowerDistance < upperDistance || lowerDistance == upperDistance && x <= ToX(_lower) ? DragPart.Lower
            : DragPart.Upper;
        // Capture keeps mouse moves arriving while the pointer leaves the control, until the
        // button is released.
        CaptureMouse();
        if (_drag == DragPart.Position)
        {
            // Raised before the first position change, so listeners can treat the following
            // ValuesChanged as part of a drag. A thumb press changes nothing until the mouse
            // moves.
            PositionDragStarted?.Invoke(this, EventArgs.Empty);
            SetPosition(ToValue(x), true);
        }
        else RangeDragStarted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag == DragPart.None || !IsMouseCaptured) return;
        var value = ToValue(e.GetPosition(this).X);
        switch (_drag)
        {
            case DragPart.Lower: LowerValue = value; break;
            case DragPart.Upper: UpperValue = value; break;
            default: SetPosition(value, true); break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        var ended = _drag;
        // Cleared before raising, so IsPositionDragging already reads false inside
        // PositionDragCompleted handlers. This runs on button release and also when capture is
        // taken away.
        _drag = DragPart.None;
        if (ended == DragPart.Position) PositionDragCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Brushes come from the resource tree when defined, with fixed colours as fallbacks.
        var track = TryFindResource("LineBrush") as Brush ?? Brushes.LightGray;
        var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.RoyalBlue;
        var playhead = TryFindResource("TextBrush") as Brush ?? Brushes.Black;
        double height = ActualHeight, middle = height / 2;
        double lower = ToX(_lower), upper = ToX(_upper), position = ToX(_position);

        // A transparent fill over the whole element makes empty areas hit-testable, so presses off
        // the track still reach the mouse handlers.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        drawingContext.DrawRoundedRectangle(track, null, new Rect(Inset, middle - 4, TrackWidth, 8), 4, 4);
        drawingContext.DrawRectangle(accent, null, new Rect(lower, middle - 4, upper - lower, 8));
        // Each thumb is an 8 by 28 bar centred on its x position, taller than the 8-pixel track.
        foreach (var thumb in new[] { lower, upper })
            drawingContext.DrawRoundedRectangle(accent, null, new Rect(thumb - 4, middle - 14, 8, 28), 3, 3);
        drawingContext.DrawLine(new Pen(playhead, 2), new Point(position, 2), new Point(position, height - 2));
        drawingContext.DrawEllipse(playhead, null, new Point(position, 5), 5, 5);
    }
}
