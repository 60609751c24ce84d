/*
 * Keeps an ordered list of annotation layers, with undo and redo stacks of whole-list snapshots
 * capped at 100 entries. Add, Replace and Remove each record one history step, and only when the
 * list actually changes. For drags and other multi-step edits, a caller takes a snapshot with
 * BeginInteraction, then edits through the DuringInteraction methods, which record nothing. It
 * then calls CommitInteraction to record a single step, or RestoreInteraction to go back to the
 * snapshot. Every snapshot is deep-copied down to each layer's Points array, so later edits never
 * reach stored history.
 */
namespace Clipture.Core.Annotations;

public sealed class AnnotationDocument
{
    private const int MaximumHistoryDepth = 100;
    private List<AnnotationLayer> layers;
    private readonly Stack<IReadOnlyList<AnnotationLayer>> undo;
    private readonly Stack<IReadOnlyList<AnnotationLayer>> redo;

    public AnnotationDocument(double canvasWidth, double canvasHeight)
    {
        layers = [];
        undo = [];
        redo = [];
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
    }

    public double CanvasWidth { get; }
    public double CanvasHeight { get; }
    public IReadOnlyList<AnnotationLayer> Layers => layers;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    /// <summary>
    /// Highest Number among Step layers plus one, or 1 when there are none; steps numbered 1 and 3
    /// give 4, so gaps are not refilled.
    /// </summary>
    public int NextStepNumber => layers.Where(layer => layer.Kind == AnnotationKind.Step).Select(layer => layer.Number).DefaultIfEmpty(0).Max() + 1;

    public IReadOnlyList<AnnotationLayer> BeginInteraction() => Clone(layers);

    public bool CommitInteraction(IReadOnlyList<AnnotationLayer> original)
    {
        // An interaction that ended where it began leaves the history and redo stack untouched.
        if (LayersEqual(original, layers)) return false;
        Record(original);
        return true;
    }

    public AnnotationLayer Add(AnnotationLayer layer)
    {
        Mutate(items => items.Add(layer));
        return layer;
    }

    public AnnotationLayer AddDuringInteraction(AnnotationLayer layer)
    {
        // The stored copy gets its own Points array, so later changes to the caller's array do not
        // reach the document.
        layers.Add(CloneLayer(layer));
        return layer;
    }

    public bool Replace(AnnotationLayer layer)
    {
        var index = layers.FindIndex(candidate => candidate.Id == layer.Id);
        // Returns false for an unknown id or an identical layer, so neither case adds an undo
        // step.
        if (index < 0 || LayerEqual(layers[index], layer)) return false;
        Mutate(items => items[index] = layer);
        return true;
    }

    public bool ReplaceDuringInteraction(AnnotationLayer layer)
    {
        var index = layers.FindIndex(candidate => candidate.Id == layer.Id);
        if (index < 0 || LayerEqual(layers[index], layer)) return false;
        layers[index] = CloneLayer(layer);
        return true;
    }

    public bool RemoveDuringInteraction(Guid id)
    {
        var index = layers.FindIndex(layer => layer.Id == id);
        if (index < 0) return false;
        layers.RemoveAt(index);
        return true;
    }

    public void RestoreInteraction(IReadOnlyList<AnnotationLayer> original) => layers = Clone(original);

    public bool Remove(Guid id)
    {
        var index = layers.FindIndex(layer => layer.Id == id);
        if (index < 0) return false;
        Mutate(items => items.RemoveAt(index));
        return true;
    }

    public AnnotationLayer? Find(Guid id) => layers.FirstOrDefault(layer => layer.Id == id);

    public AnnotationLayer? HitTest(CanvasPoint point, double tolerance = 8) =>
        layers.AsEnumerable().Reverse().FirstOrDefault(layer => AnnotationGeometry.HitTest(layer, point, tolerance));

    public bool Undo()
    {
        if (!undo.TryPop(out var previous)) return false;
        // The current state goes onto the redo stack before it is replaced, so Redo can return to
        // it.
        redo.Push(Clone(layers));
        layers = Clone(previous);
        return true;
    }

    public bool Redo()
    {
        if (!redo.TryPop(out var next)) return false;
        undo.Push(Clone(layers));
        layers = Clone(next);
        return true;
    }

    private void Mutate(Action<List<AnnotationLayer>> action)
    {
        var previous = Clone(layers);
        action(layers);
        // A no-op action records nothing, so it does not clear the redo stack.
        if (!LayersEqual(previous, layers)) Record(previous);
    }

    private void Record(IReadOnlyList<AnnotationLayer> state)
    {
        undo.Push(Clone(state));
        // Any new edit discards the redo branch.
        redo.Clear();
        if (undo.Count <= MaximumHistoryDepth) return;

        // Enumerating the stack yields newest first, so Reverse puts oldest first and Skip drops
        // the oldest extras; with 101 entries the oldest one goes. Pushing the rest in that order
        // leaves the newest on top again.
        var retained = undo.Reverse().Skip(undo.Count - MaximumHistoryDepth).ToArray();
        undo.Clear();
        foreach (var entry in retained) undo.Push(entry);
    }

    private static List<AnnotationLayer> Clone(IEnumerable<AnnotationLayer> source) =>
        source.Select(CloneLayer).ToList();

    private static AnnotationLayer CloneLayer(AnnotationLayer layer) =>
        layer with { Points = layer.Points.ToArray() };

    private static bool LayersEqual(IReadOnlyList<AnnotationLayer> lhs, IReadOnlyList<AnnotationLayer> rhs)
    {
        if (lhs.Count != rhs.Count) return false;
        for (var index = 0; index < lhs.Count; index++)
            if (!LayerEqual(lhs[index], rhs[index])) return false;
        return true;
    }

    private static bool LayerEqual(AnnotationLayer lhs, AnnotationLayer rhs) => lhs.Id == rhs.Id &&
        lhs.Kind == rhs.Kind &&
        lhs.Style == rhs.Style &&
        lhs.Rect == rhs.Rect &&
        lhs.Start == rhs.Start &&
        lhs.End == rhs.End &&
        lhs.Text == rhs.Text &&
        lhs.Number == rhs.Number &&
        lhs.Points.SequenceEqual(rhs.Points);
}
