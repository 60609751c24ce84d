/*
 * Shows a palette of color buttons and a line-width button that edit an AnnotationStyle, and
 * reports each click-driven change through StyleChanged. Colors come from each button's Tag
 * string, parsed by ColorConverter, and the line width steps through three presets. Every style
 * assignment goes through CurrentStyle, whose setter calls RefreshVisuals to resize the width dot
 * and put a border on the button matching the stroke color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clipture.Core.Annotations;

namespace Clipture.App.Controls;

public partial class AnnotationPaletteControl : UserControl
{
    private readonly double[] lineWidths = { 2, 4, 7 };

    private AnnotationStyle style = AnnotationStyle.Default;
    /// <summary>
    /// The constructor's refresh overwrites this with the preset nearest the style's width.
    /// </summary>
    private int lineWidthIndex = 1;

    public AnnotationPaletteControl()
    {
        InitializeComponent();
        RefreshVisuals();
    }

    public event EventHandler<AnnotationStyle>? StyleChanged;

    /// <summary>
    /// Setting this does not raise StyleChanged; only the click handlers raise it, after assigning
    /// the new style.
    /// </summary>
    public AnnotationStyle CurrentStyle
    {
        get => style;
        set
        {
            style = value;
            RefreshVisuals();
        }
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string color)
        {
            return;
        }

        var converted = (Color)ColorConverter.ConvertFromString(color);
        // Alpha is kept here, but the highlight in RefreshVisuals compares only red, green and
        // blue.
        CurrentStyle = style with { StrokeColor = new RgbaColor(converted.R, converted.G, converted.B, converted.A) };
        StyleChanged?.Invoke(this, style);
    }

    private void LineWidth_Click(object sender, RoutedEventArgs e)
    {
        // Cycles 2, 4, 7, then back to 2; a custom width such as 5 was snapped to 4, so the next
        // click gives 7.
        lineWidthIndex = (lineWidthIndex + 1) % lineWidths.Length;
        CurrentStyle = style with { LineWidth = lineWidths[lineWidthIndex] };
        StyleChanged?.Invoke(this, style);
    }

    private void RefreshVisuals()
    {
        // Ties go to the earlier preset because OrderBy is stable: a width of 3 is 1 away from
        // both 2 and 4, and 2 wins.
        lineWidthIndex = Array.IndexOf(lineWidths, lineWidths.OrderBy(width => Math.Abs(width - style.LineWidth)).First());
        // Clamped to 4..11, so a width of 2 gives 4 and a width of 7 gives 8.
        var dotSize = Math.Min(11, Math.Max(4, style.LineWidth + 1));
        LineWidthDot.Width = dotSize;
        LineWidthDot.Height = dotSize;

        foreach (var button in FindVisualChildren<Button>(this))
        {
            if (button.Tag is not string color)
            {
                continue;
            }

            var converted = (Color)ColorConverter.ConvertFromString(color);
            var selected = converted.R == style.StrokeColor.Red && converted.G == style.StrokeColor.Green && converted.B == style.StrokeColor.Blue;
            button.BorderBrush = selected ? (Brush)FindResource("AccentBrush") : Brushes.Transparent;
            button.BorderThickness = selected ? new Thickness(2) : new Thickness(0);
        }
    }

    /// <summary>
    /// Depth-first, yielding each match before its descendants.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var childMatch in FindVisualChildren<T>(child))
            {
                yield return childMatch;
            }
        }
    }
}
