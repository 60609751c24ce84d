/*
 * A TextBox drawn as a rounded speech bubble whose pointed tail sits at mid-height on the left or
 * right, depending on TailOnLeft. The box's own background and border are turned off, so the
 * bubble drawn in OnRender is all that shows behind the text. OnRender recomputes the padding and
 * geometry on each pass, so an owner that changes TailOnLeft and then calls InvalidateVisual gets
 * the new side. Focus changes also invalidate the visual, because the outline colour and thickness
 * depend on keyboard focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Clipture.App.Editor;

internal sealed class StepBubbleTextBox : TextBox
{
    /// <summary>
    /// Read only during rendering, so a change shows after the next render.
    /// </summary>
    public bool TailOnLeft { get; set; } = true;

    public StepBubbleTextBox()
    {
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontWeight = FontWeights.Medium;
        FontSize = 15;
        VerticalContentAlignment = VerticalAlignment.Center;
        FocusVisualStyle = null;
        // Fixed height, which the owner also uses to centre the bubble vertically.
        Height = 42;
        UpdatePadding();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Padding tracks TailOnLeft on each render, leaving extra room on the tail side.
        UpdatePadding();
        var geometry = BubbleGeometry();
        var fill = new SolidColorBrush(Color.FromArgb(250, 250, 250, 252));
        // The outline is stronger and thicker while focused, and faint and thin otherwise.
        var border = new Pen(new SolidColorBrush(IsKeyboardFocusWithin
            ? Color.FromArgb(180, 0, 122, 255)
            : Color.FromArgb(36, 0, 0, 0)), IsKeyboardFocusWithin ? 1.2 : 0.8);
        drawingContext.DrawGeometry(fill, border, geometry);
        base.OnRender(drawingContext);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        InvalidateVisual();
    }

    private void UpdatePadding()
    {
        // The side with the tail gets 25 instead of 16, because the body is inset there by 11
        // instead of 3.
        Padding = TailOnLeft
            ? new Thickness(25, 0, 16, 0)
            : new Thickness(16, 0, 25, 0);
    }

    private System.Windows.Media.Geometry BubbleGeometry()
    {
        // Example, tail on the left, 200×42: bodyLeft 11, bodyRight 197, top 3, bottom 39, radius
        // min(10, max(4, 18)) = 10. The tip is at (2, 21), and the tail's base runs from (11, 27)
        // to (11, 15).
        var bodyLeft = TailOnLeft ? 11.0 : 3.0;
        // The +1 floor keeps the right edge past the left while ActualWidth is still 0 before
        // layout.
        var bodyRight = TailOnLeft ? Math.Max(bodyLeft + 1, ActualWidth - 3) : Math.Max(bodyLeft + 1, ActualWidth - 11);
        var top = 3.0;
        var bottom = Math.Max(top + 1, ActualHeight - 3);
        // Corner radius is half the body height, kept between 4 and 10.
        var radius = Math.Min(10, Math.Max(4, (bottom - top) / 2));
        var tailX = TailOnLeft ? 2.0 : Math.Max(2, ActualWidth - 2);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure starts at the tail tip, is filled and closed, so the last line returns to
            // the tip.
            context.BeginFigure(new Point(tailX, ActualHeight / 2), true, true);
            if (TailOnLeft)
            {
                // Traces down the left side, along the bottom, up the right and along the top. In
                // screen coordinates (y down) that is anticlockwise, which matches the
                // Counterclockwise arcs.
                context.LineTo(new Point(bodyLeft, ActualHeight / 2 + 6), true, false);
                context.LineTo(new Point(bodyLeft, bottom - radius), true, false);
                context.ArcTo(new Point(bodyLeft + radius, bottom), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
                context.LineTo(new Point(bodyRight - radius, bottom), true, false);
                context.ArcTo(new Point(bodyRight, bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
                context.LineTo(new Point(bodyRight, top + radius), true, false);
                context.ArcTo(new Point(bodyRight - radius, top), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
                context.LineTo(new Point(bodyLeft + radius, top), true, false);
                context.ArcTo(new Point(bodyLeft, top + radius), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true, false);
                context.LineTo(new Point(bodyLeft, ActualHeight / 2 - 6), true, false);
            }
            else
            {
                // A mirror of the left-tail path, traced the other way, so the arcs turn
                // Clockwise.
                context.LineTo(new Point(bodyRight, ActualHeight / 2 + 6), true, false);
                context.LineTo(new Point(bodyRight, bottom - radius), true, false);
                context.ArcTo(new Point(bodyRight - radius, bottom), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(new Point(bodyLeft + radius, bottom), true, false);
                context.ArcTo(new Point(bodyLeft, bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(new Point(bodyLeft, top + radius), true, false);
                context.ArcTo(new Point(bodyLeft + radius, top), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(new Point(bodyRight - radius, top), true, false);
                context.ArcTo(new Point(bodyRight, top + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(new Point(bodyRight, ActualHeight / 2 - 6), true, false);
            }
        }
        // Frozen because a new geometry is built on each render and never changed afterwards.
        geometry.Freeze();
        return geometry;
    }
}
