using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeNor.Annotation;

// One screenshot's drawing state. Owns the element list, numbered-step
// counter, undo/redo stack, and the crop rectangle. The view binds to
// Items/Crop and subscribes to Changed for re-render.
public sealed class AnnotationDocument
{
    private readonly List<AnnotationElement> _items = new();
    private readonly LinkedList<DocumentSnapshot> _history = new();
    private readonly LinkedList<DocumentSnapshot> _future = new();

    public IReadOnlyList<AnnotationElement> Items => _items;

    public CropRect Crop { get; private set; } = CropRect.Full;

    public int StepCounter { get; private set; }

    public event Action? Changed;

    // ------------------------------------------------------------------
    // Element mutations (each one snapshots the prior state for undo).
    // ------------------------------------------------------------------

    public AnnotationElement? GetById(string id) => _items.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Public, so callers can record an undo point before changing an element in place. Calling it
    /// with no change still adds an undo step.
    /// </summary>
    public void Snapshot()
    {
        _history.AddFirst(TakeSnapshot());
        // At most 100 undo steps are kept. The oldest is dropped first.
        if (_history.Count > 100)
        {
            _history.RemoveLast();
        }
        // A new edit invalidates the redo stack.
        _future.Clear();
    }

    public void Add(AnnotationElement element)
    {
        Snapshot();
        _items.Add(element);
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        var idx = _items.FindIndex(e => e.Id == id);
        // An unknown id adds no undo step and raises no event.
        if (idx < 0)
        {
            return;
        }
        Snapshot();
        _items.RemoveAt(idx);
        Changed?.Invoke();
    }

    public void Replace(AnnotationElement updated)
    {
        var idx = _items.FindIndex(e => e.Id == updated.Id);
        // A snapshot is taken even when the id is unknown and the element is appended.
        Snapshot();
        if (idx < 0)
        {
            _items.Add(updated);
        }
        else
        {
            _items[idx] = updated;
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Nothing to clear adds no empty undo step. Crop is kept either way.
        if (_items.Count == 0 && StepCounter == 0)
        {
            return;
        }
        Snapshot();
        _items.Clear();
        StepCounter = 0;
        Changed?.Invoke();
    }

    public void SetCrop(CropRect crop)
    {
        Snapshot();
        Crop = crop;
        Changed?.Invoke();
    }

    // ------------------------------------------------------------------
    // Auto-detected redactions
    // ------------------------------------------------------------------

    /// <summary>Count of auto-detected redactions.</summary>
    public int AutoRedactionCount
        => _items.Count(e => e is RedactElement { AutoDetected: true });

    /// <summary>
    /// Replaces every auto-detected redaction with <paramref name="fresh"/>, undoably:
    /// the prior state is snapshotted first, so undo restores the old set together
    /// with the element list. Ordinary (manual) annotations are left untouched.
    /// A single snapshot wraps the whole swap, so the old set is removed as part of
    /// the same undo step that adds the new one.
    /// </summary>
    public void ReplaceAutoRedactions(IReadOnlyList<RedactElement> fresh)
    {
        // Skipped when both sets are empty, so no empty undo step is added.
        if (AutoRedactionCount == 0 && fresh.Count == 0)
        {
            return;
        }
        Snapshot();
        _items.RemoveAll(e => e is RedactElement { AutoDetected: true });
        _items.AddRange(fresh);
        Changed?.Invoke();
    }

    // ------------------------------------------------------------------
    // Numbered-step counter
    // ------------------------------------------------------------------

    public int NextStep()
    {
        // No snapshot and no Changed here. If Add follows, its snapshot already holds the new
        // count: at 2, NextStep gives 3, and undoing the Add restores 3.
        StepCounter++;
        return StepCounter;
    }

    // ------------------------------------------------------------------
    // Undo / Redo
    // ------------------------------------------------------------------

    public bool CanUndo => _history.Count > 0;

    public bool CanRedo => _future.Count > 0;

    public void Undo()
    {
        if (_history.Count == 0)
        {
            return;
        }
        // The current state goes onto the redo stack before the restore, so Redo can return to it.
        // Redo mirrors this.
        _future.AddFirst(TakeSnapshot());
        RestoreSnapshot(_history.First!.Value);
        _history.RemoveFirst();
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_future.Count == 0)
        {
            return;
        }
        _history.AddFirst(TakeSnapshot());
        RestoreSnapshot(_future.First!.Value);
        _future.RemoveFirst();
        Changed?.Invoke();
    }

    /// <summary>
    /// History and redo stacks are kept, and loading adds no undo step.
    /// </summary>
    public void LoadFromSnapshot(DocumentSnapshot snap)
    {
        RestoreSnapshot(snap);
        Changed?.Invoke();
    }

    public DocumentSnapshot CurrentState() => TakeSnapshot();

    private DocumentSnapshot TakeSnapshot()
    {
        // ToList copies only the list, so later adds and removes do not alter stored snapshots.
        return new DocumentSnapshot(
            Items: _items.ToList(),
            Crop: Crop,
            StepCounter: StepCounter);
    }

    private void RestoreSnapshot(DocumentSnapshot snap)
    {
        // The items are copied in rather than adopting the snapshot's list, so later edits leave
        // the stored snapshot unchanged.
        _items.Clear();
        _items.AddRange(snap.Items);
        Crop = snap.Crop;
        StepCounter = snap.StepCounter;
    }
}
