using Clipture.Core.Annotations;

namespace Clipture.Tests;

public class AnnotationTests
{
    private static readonly AnnotationStyle Style = AnnotationStyle.Default;

    /// <summary>
    /// This is a 100x50 rectangle whose top-left corner is at (x, y), (10, 10) by default.
    /// </summary>
    private static AnnotationLayer Box(double x = 10, double y = 10) =>
        AnnotationLayer.Shape(AnnotationKind.Rectangle, new CanvasRect(x, y, 100, 50), Style);

    [Fact]
    public void AddingLayersUndoesAndRedoesThem()
    {
        var document = new AnnotationDocument(400, 300);
        var layer = document.Add(Box());

        Assert.Same(layer, Assert.Single(document.Layers));
        Assert.True(document.Undo());
        Assert.Empty(document.Layers);
        Assert.True(document.Redo());
        // Redo brings back a layer with the same Id, so the test compares Ids rather than
        // instances.
        Assert.Equal(layer.Id, Assert.Single(document.Layers).Id);
        // Only one step was undone, so a second Redo has nothing to restore.
        Assert.False(document.Redo());
    }

    [Fact]
    public void LiveInteractionIsCommittedAsOneUndoStep()
    {
        var document = new AnnotationDocument(400, 300);
        // The add and both live resizes collapse into one step: a single Undo returns to the empty
        // document and leaves nothing else to undo.
        var original = document.BeginInteraction();
        var layer = document.AddDuringInteraction(Box());
        document.ReplaceDuringInteraction(layer with { Rect = new CanvasRect(10, 10, 150, 80) });
        document.ReplaceDuringInteraction(layer with { Rect = new CanvasRect(10, 10, 200, 90) });

        Assert.True(document.CommitInteraction(original));
        Assert.Equal(200, Assert.Single(document.Layers).Rect.Width);
        Assert.True(document.Undo());
        Assert.Empty(document.Layers);
        Assert.False(document.CanUndo);
    }

    [Fact]
    public void InteractionThatChangedNothingRecordsNothingAndKeepsRedo()
    {
        var document = new AnnotationDocument(400, 300);
        var layer = document.Add(Box());
        document.Add(Box(50, 50));
        // This Undo puts the second box on the redo stack; the test checks that nothing below
        // clears it.
        document.Undo();

        var original = document.BeginInteraction();
        document.ReplaceDuringInteraction(layer.Translate(new CanvasVector(5, 5)));
        // Moving the layer back makes the end state equal the start, so the commit records
        // nothing.
        document.ReplaceDuringInteraction(layer);

        Assert.False(document.CommitInteraction(original));
        Assert.True(document.CanRedo);
        // Replacing a layer with an equal copy is also no change and also keeps redo.
        Assert.False(document.Replace(layer));
        Assert.True(document.CanRedo);
    }

    [Fact]
    public void RestoreInteractionRollsBackLiveEdits()
    {
        var document = new AnnotationDocument(400, 300);
        var original = document.BeginInteraction();
        document.AddDuringInteraction(Box());

        // Rolling back before a commit leaves no undo step behind.
        document.RestoreInteraction(original);

        Assert.Empty(document.Layers);
        Assert.False(document.CanUndo);
    }

    [Fact]
    public void StepNumbersContinueFromTheHighest()
    {
        var document = new AnnotationDocument(400, 300);
        Assert.Equal(1, document.NextStepNumber);
        document.Add(AnnotationLayer.Step(new CanvasPoint(20, 20), 1, "", Style));
        var second = document.Add(AnnotationLayer.Step(new CanvasPoint(40, 20), 4, "", Style));
        document.Remove(second.Id);
        // The steps held are 1 and 4 (the second 4 replaces the removed one), so the next is 5,
        // not 3. The box does not count.
        document.Add(AnnotationLayer.Step(new CanvasPoint(60, 20), 4, "", Style));
        document.Add(Box());

        Assert.Equal(5, document.NextStepNumber);
    }

    [Fact]
    public void HitTestFindsTheTopmostLayerNearItsShape()
    {
        var document = new AnnotationDocument(400, 300);
        var rectangle = document.Add(Box());
        var text = document.Add(AnnotationLayer.TextLayer(new CanvasRect(200, 200, 80, 30), "hi", Style));

        Assert.Equal(rectangle.Id, document.HitTest(new CanvasPoint(12, 30))?.Id);
        // A rectangle is hit only near its outline. The box spans x 10–110 and y 10–60, so (60,
        // 35) lies 25 from its nearest edge and misses.
        Assert.Null(document.HitTest(new CanvasPoint(60, 35)));
        Assert.Equal(text.Id, document.HitTest(new CanvasPoint(240, 215))?.Id);
        // A mosaic is hit anywhere inside. Added last, it sits above the rectangle and wins at
        // (12, 30).
        var covering = document.Add(AnnotationLayer.Shape(AnnotationKind.Mosaic, new CanvasRect(0, 0, 300, 300), Style));
        Assert.Equal(covering.Id, document.HitTest(new CanvasPoint(12, 30))?.Id);
    }

    [Theory]
    [InlineData(AnnotationKind.Rectangle, 100, 9, true)]
    [InlineData(AnnotationKind.Rectangle, 100, 30, false)]
    [InlineData(AnnotationKind.Ellipse, 100, 0, true)]
    [InlineData(AnnotationKind.Ellipse, 100, 25, false)]
    [InlineData(AnnotationKind.Ellipse, 40, 25, false)]
    [InlineData(AnnotationKind.Mosaic, 100, 25, true)]
    [InlineData(AnnotationKind.Mosaic, 100, 59, false)]
    public void RectShapesAreHitOnTheirOutlineOrInside(AnnotationKind kind, double x, double y, bool hit)
    {
        // A 200x50 rect at the origin: its top edge passes y 0, its ellipse touches (100, 0).
        var layer = AnnotationLayer.Shape(kind, new CanvasRect(0, 0, 200, 50), Style);
        // A rectangle is hit from 9 inside its top edge at tolerance 8, while a mosaic is missed 9
        // below its bottom edge. (40, 25) is inside the ellipse but 60 from its outline.
        Assert.Equal(hit, AnnotationGeometry.HitTest(layer, new CanvasPoint(x, y), 8));
    }

    [Fact]
    public void SegmentsStrokesAndStepsAreHitNearTheirGeometry()
    {
        var arrow = AnnotationLayer.Segment(AnnotationKind.Arrow, new CanvasPoint(0, 0), new CanvasPoint(100, 0), Style);
        var stroke = AnnotationLayer.Freehand([new CanvasPoint(0, 0), new CanvasPoint(0, 100), new CanvasPoint(100, 100)], Style);
        var step = AnnotationLayer.Step(new CanvasPoint(50, 50), 1, "", Style);

        // The arrow runs from (0, 0) to (100, 0): 9 off the line hits, and 15 past its end misses.
        Assert.True(AnnotationGeometry.HitTest(arrow, new CanvasPoint(50, 9), 8));
        Assert.False(AnnotationGeometry.HitTest(arrow, new CanvasPoint(115, 0), 8));
        // (60, 105) lies 5 below the second segment. (50, 50) is inside the bend but 50 from both
        // segments.
        Assert.True(AnnotationGeometry.HitTest(stroke, new CanvasPoint(60, 105), 8));
        Assert.False(AnnotationGeometry.HitTest(stroke, new CanvasPoint(50, 50), 8));
        // On the line through the step's point, 17 from it hits and 19 misses.
        Assert.True(AnnotationGeometry.HitTest(step, new CanvasPoint(50, 67), 8));
        Assert.False(AnnotationGeometry.HitTest(step, new CanvasPoint(50, 69), 8));
    }

    [Fact]
    public void ArrowHeadPointsAtTheEndAndGrowsWithLineWidth()
    {
        var end = new CanvasPoint(100, 0);
        // Width 8 pushes the wing further back than width 2. A zero-length segment has no
        // direction, so it gets no head.
        var (wing, tip, otherWing) = Assert.Single(AnnotationGeometry.ArrowHeads(new CanvasPoint(0, 0), end, 2));
        var wide = Assert.Single(AnnotationGeometry.ArrowHeads(new CanvasPoint(0, 0), end, 8));

        Assert.Equal(end, tip);
        Assert.True(wing.X < end.X && otherWing.X < end.X);
        Assert.Equal(-wing.Y, otherWing.Y, 6);
        Assert.True(wide.Wing.X < wing.X);
        Assert.Empty(AnnotationGeometry.ArrowHeads(end, end, 4));
    }
}
