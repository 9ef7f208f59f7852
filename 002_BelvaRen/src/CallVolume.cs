/*
 * Draws a horizontal volume slider over 0 to 100 from icon bitmaps and lets the user set it by
 * pointer drag or keys. Pointer press starts a drag and captures the pointer, moves and the
 * release map the pointer X to a value, and losing capture ends the drag. Render turns Value back
 * into a grip position with the inverse of that mapping.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BelvaRen;

sealed class CallVolume : RangeBase {
    /// <summary>
    /// Grip image width in pixels; the grip travels over Width minus this.
    /// </summary>
    const double Grip = 11;
    bool dragging;

    public CallVolume() {
        Width = 60; Height = 17;
        Maximum = 100;
        Value = 100;
        Focusable = true;
        // Nearest-neighbour scaling keeps the pixel-art icons sharp.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
    }

    public override void Render(DrawingContext context) {
        var bounds = new Rect(Bounds.Size);
        // A transparent fill makes the whole bounds respond to the pointer, not just the drawn
        // images.
        context.DrawRectangle(Brushes.Transparent, null, bounds);
        // With width 60 and Value 50 the grip sits at Math.Round(49 × 0.5) = 24 (24.5 rounds to
        // even).
        double x = Math.Round((bounds.Width - Grip) * (Value / Maximum));
        var rail = new Rect(0, 1, bounds.Width, 15);
        context.DrawImage(RosterIcons.Get("call-volume-empty"), rail);
        // The filled rail is clipped to the grip centre, so the part left of the grip appears
        // filled.
        using (context.PushClip(new Rect(0, 0, x + Grip / 2, bounds.Height)))
            context.DrawImage(RosterIcons.Get("call-volume-filled"), rail);
        string status = dragging ? "pressed" : IsPointerOver ? "hover" : "normal";
        context.DrawImage(RosterIcons.Get($"call-volume-{status}"), new Rect(x, 3, Grip, Grip));
        if (IsFocused) context.DrawRectangle(null, new Pen(Ui.Edge), bounds.Deflate(1));
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        // These three properties change what Render draws, so each needs a redraw.
        if (change.Property == ValueProperty || change.Property == IsPointerOverProperty || change.Property == IsFocusedProperty)
            InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        dragging = true;
        // Capture keeps move and release events coming while the pointer leaves the control during
        // a drag.
        e.Pointer.Capture(this);
        Update(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        if (dragging) Update(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        if (!dragging) return;
        Update(e.GetPosition(this).X);
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) {
        base.OnPointerCaptureLost(e);
        // The drag ends here rather than on release, because releasing the capture in
        // OnPointerReleased also raises this event.
        dragging = false;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Keys step by 5, or jump to either end; other keys are left unhandled for parent
        // controls.
        if (e.Key == Key.Left || e.Key == Key.Down) Value -= 5;
        else if (e.Key == Key.Right || e.Key == Key.Up) Value += 5;
        else if (e.Key == Key.Home) Value = Minimum;
        else if (e.Key == Key.End) Value = Maximum;
        else return;
        e.Handled = true;
    }

    void Update(double x) {
        double range = Bounds.Width - Grip;
        // Inverse of the Render mapping: on a 60-wide control, X 30 gives (30 − 5.5) / 49 = 0.5,
        // so Value 50; positions past either end clamp to 0 or Maximum.
        double position = Math.Round(Math.Clamp((x - Grip / 2) / range, 0, 1) * Maximum);
        Value = position;
        InvalidateVisual();
    }
}
