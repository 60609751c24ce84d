/*
 * A Grid that lays the AnnotationCanvas under an overlay Canvas and lets the user edit one
 * annotation layer's text in place, in a single TextBox positioned over the layer. The canvas
 * raises InlineEditRequested, and BeginInlineEditing then opens either a StepBubbleTextBox (for
 * Step layers) or a styled plain box. Commit and cancel both tear the editor down through
 * RemoveInlineEditor before reporting back to the canvas, either with the text or with a
 * cancellation of a newly created layer. SetZoom keeps the surface, the overlay and the editor's
 * frame in step with the canvas zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clipture.Core.Annotations;

namespace Clipture.App.Editor;

internal sealed class AnnotationSurface : Grid
{
    /// <summary>
    /// Overlay that holds the editor. SetZoom sizes it to the surface, so Canvas.SetLeft/SetTop
    /// coordinates here are zoomed pixels.
    /// </summary>
    private readonly System.Windows.Controls.Canvas inlineLayer = new() { IsHitTestVisible = true };
    /// <summary>
    /// Non-null only between BeginInlineEditing and RemoveInlineEditor. inlineLayerId and
    /// inlineLayerIsNew are set and cleared together with it.
    /// </summary>
    private TextBox? inlineEditor;
    private Guid? inlineLayerId;
    private bool inlineLayerIsNew;

    public AnnotationSurface(System.Windows.Media.Imaging.BitmapSource image)
    {
        Canvas = new AnnotationCanvas(image);
        Canvas.InlineEditRequested += BeginInlineEditing;
        // Lets the canvas close an open editor itself, and this path keeps the typed text.
        Canvas.DismissInlineEditor = CommitInlineEditor;
        ClipToBounds = true;
        Children.Add(Canvas);
        // Added after the canvas, so the editor overlay sits above the annotations.
        Children.Add(inlineLayer);
        // Gives the surface and overlay their initial size at zoom 1.
        SetZoom(1);
    }

    public AnnotationCanvas Canvas { get; }
    public bool IsEditingText => inlineEditor is not null;

    public void SetZoom(double zoom)
    {
        Canvas.SetZoom(zoom);
        // Read back after Canvas.SetZoom, so the surface takes the canvas's zoomed size.
        Width = Canvas.Width;
        Height = Canvas.Height;
        inlineLayer.Width = Width;
        inlineLayer.Height = Height;
        UpdateInlineEditorFrame();
    }

    public bool CommitInlineEditor()
    {
        // Returns false when no editor is open, which lets callers tell whether anything was
        // committed.
        if (inlineEditor is null || inlineLayerId is not { } id) return false;
        var text = inlineEditor.Text;
        // The layer and the new-layer flag are read before RemoveInlineEditor, which resets
        // inlineLayerIsNew to false. If the layer is gone, Find yields null and the Text-kind flag
        // passed on is false.
        var editedLayer = Canvas.Document.Find(id);
        var wasCreated = inlineLayerIsNew;
        RemoveInlineEditor();
        Canvas.UpdateInlineText(id, text, editedLayer?.Kind == AnnotationKind.Text, wasCreated);
        return true;
    }

    public void CancelInlineEditor()
    {
        if (inlineEditor is null || inlineLayerId is not { } id) return;
        var wasCreated = inlineLayerIsNew;
        RemoveInlineEditor();
        // A cancelled new layer is handed back to the canvas to discard. An existing layer keeps
        // its old text, and only focus returns to the canvas.
        if (wasCreated) Canvas.CancelNewInlineLayer(id);
        else Canvas.Focus();
    }

    private void BeginInlineEditing(InlineEditRequest request)
    {
        // Commits any editor already open first, so two editors never coexist and the earlier edit
        // is not lost.
        CommitInlineEditor();
        inlineLayerId = request.Layer.Id;
        inlineLayerIsNew = request.IsNew;
        Canvas.SetInlineEditingLayer(request.Layer.Id);
        inlineEditor = request.Layer.Kind == AnnotationKind.Step
            ? new StepBubbleTextBox { Text = request.Layer.Text, ToolTip = "输入标注说明" }
            : MakeTextEditor(request);
        inlineEditor.PreviewKeyDown += InlineEditor_PreviewKeyDown;
        inlineLayer.Children.Add(inlineEditor);
        UpdateInlineEditorFrame();
        // Focus is deferred to Input priority, so the editor is focused after it has entered the
        // tree. The null check covers an editor committed or cancelled before this runs. Existing
        // text is selected so that typing replaces it.
        Dispatcher.BeginInvoke(() =>
        {
            if (inlineEditor is null) return;
            inlineEditor.Focus();
            if (!string.IsNullOrEmpty(inlineEditor.Text)) inlineEditor.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Plain-text editor styled from the layer: its font size is at least 12 and its text colour is
    /// the stroke colour. UpdateInlineEditorFrame later replaces FontSize with a zoom-scaled value.
    /// </summary>
    private static TextBox MakeTextEditor(InlineEditRequest request) => new()
    {
        Text = request.Layer.Text,
        AcceptsReturn = false,
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontWeight = FontWeights.SemiBold,
        FontSize = Math.Max(12, request.Layer.Style.FontSize),
        Foreground = new System.Windows.Media.SolidColorBrush(AnnotationRenderer.ToMediaColor(request.Layer.Style.StrokeColor)),
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("ElevatedSurfaceBrush"),
        BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("AccentBrush"),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(8, 4, 8, 4),
        VerticalContentAlignment = VerticalAlignment.Center
    };

    private void UpdateInlineEditorFrame()
    {
        if (inlineEditor is null || inlineLayerId is not { } id) return;
        var layer = Canvas.Document.Find(id);
        if (layer is null) return;
        if (layer.Kind == AnnotationKind.Step && inlineEditor is StepBubbleTextBox editor)
        {
            // The Step bubble is anchored to the badge centre in zoomed pixels.
            var bubbleCenterX = layer.Start.X * Canvas.Zoom;
            var bubbleCenterY = layer.Start.Y * Canvas.Zoom;
            // The badge is drawn at its editing radius while it is edited, here scaled by zoom, and
            // the editor sits 2 pixels beyond its edge.
            var radius = AnnotationRenderer.EditingStepBadgeRadius * Canvas.Zoom;
            // Free room on each side of the badge. For example, with Width 1000, zoom 1, Start.X
            // 900 and radius r, rightSpace = 98 - r and leftSpace = 898 - r, so the editor goes to
            // the left at width 280.
            var rightSpace = Width - bubbleCenterX - radius - 2;
            var leftSpace = bubbleCenterX - radius - 2;
            // The editor sits to the right of the badge (tail on the left) when the right side
            // fits the full 280, or has at least as much room as the left side.
            var tailOnLeft = rightSpace >= 280 || rightSpace >= leftSpace;
            editor.TailOnLeft = tailOnLeft;
            // Width is kept between 156 and 280 even when the chosen side is narrower than 156.
            editor.Width = Math.Min(280, Math.Max(156, tailOnLeft ? rightSpace : leftSpace));
            System.Windows.Controls.Canvas.SetLeft(editor, tailOnLeft ? bubbleCenterX + radius + 2 : bubbleCenterX - radius - 2 - editor.Width);
            // The editor is centred vertically on the badge with an 8-pixel margin. The Math.Max
            // keeps the upper bound at least 8, so Math.Clamp never gets max < min on a short
            // surface.
            System.Windows.Controls.Canvas.SetTop(editor, Math.Clamp(bubbleCenterY - editor.Height / 2, 8, Math.Max(8, Height - editor.Height - 8)));
            // StepBubbleTextBox reads TailOnLeft in OnRender, so a redraw is needed to flip its
            // tail.
            editor.InvalidateVisual();
            return;
        }

        // Other kinds cover the layer rect scaled by zoom, with a minimum of 120×34, trimmed to
        // the room left before the surface's right or bottom edge but never below that minimum.
        // For example, rect width 50 at zoom 2 gives 100, which becomes 120.
        inlineEditor.Width = Math.Min(Math.Max(120, layer.Rect.Width * Canvas.Zoom), Math.Max(120, Width - layer.Rect.X * Canvas.Zoom));
        inlineEditor.Height = Math.Min(Math.Max(34, layer.Rect.Height * Canvas.Zoom), Math.Max(34, Height - layer.Rect.Y * Canvas.Zoom));
        inlineEditor.FontSize = Math.Max(12, layer.Style.FontSize * Canvas.Zoom);
        System.Windows.Controls.Canvas.SetLeft(inlineEditor, layer.Rect.X * Canvas.Zoom);
        System.Windows.Controls.Canvas.SetTop(inlineEditor, layer.Rect.Y * Canvas.Zoom);
    }

    private void InlineEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels and Enter commits. Shift+Enter is not handled here and passes on to the
        // box. Setting Handled keeps these keys from reaching the canvas or window.
        if (e.Key == Key.Escape)
        {
            CancelInlineEditor();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            CommitInlineEditor();
            e.Handled = true;
        }
    }

    private void RemoveInlineEditor()
    {
        if (inlineEditor is not null)
        {
            inlineEditor.PreviewKeyDown -= InlineEditor_PreviewKeyDown;
            inlineLayer.Children.Remove(inlineEditor);
        }
        inlineEditor = null;
        inlineLayerId = null;
        inlineLayerIsNew = false;
        // Tells the canvas that no layer is under edit any more.
        Canvas.SetInlineEditingLayer(null);
    }
}
