using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelbeNor.Annotation;

namespace MelbeNor.UI.Annotation;

/// <summary>
/// Coalescing autosaver for the annotation workspace. Every document change
/// re-arms a quiet-period timer; once the user pauses, the state is saved in
/// the background. <see cref="Flush"/> writes pending changes immediately;
/// <see cref="MarkSaved"/> suppresses the save that follows an explicit,
/// immediate one.
/// </summary>
internal sealed class AnnotationAutoSaver : IDisposable
{
    /// <summary>How long the workspace must sit untouched before an autosave.</summary>
    public static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(800);

    private readonly AnnotationDocument _doc;
    private readonly Func<DocumentSnapshot, Task> _saveInBackground;
    private readonly Action<DocumentSnapshot> _saveNow;
    private readonly Action? _commitPendingEdit;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Bumped on every change; the document counts as saved when it equals _savedRevision.
    /// </summary>
    private int _revision;
    private int _savedRevision;
    private Task? _inFlight;
    private bool _stopped;

    public AnnotationAutoSaver(
        AnnotationDocument doc,
        Func<DocumentSnapshot, Task> saveInBackground,
        Action<DocumentSnapshot> saveNow,
        Action? commitPendingEdit = null,
        TimeSpan? delay = null)
    {
        _doc = doc;
        _saveInBackground = saveInBackground;
        _saveNow = saveNow;
        _commitPendingEdit = commitPendingEdit;
        // Background priority lets the tick wait behind input and rendering, so saves happen
        // during idle time.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = delay ?? IdleDelay,
        };
        _timer.Tick += OnIdle;
        _doc.Changed += OnChanged;
    }

    /// <summary>True while an edit is waiting to be written to the media item.</summary>
    public bool HasUnsavedChanges => _revision != _savedRevision;

    /// <summary>
    /// Writes the current edit state immediately if there are unsaved changes
    /// (export, close, leaving the workspace). Synchronous: callers must know
    /// the save has completed.
    /// </summary>
    public void Flush()
    {
        if (_stopped)
        {
            return;
        }
        _timer.Stop();
        // The pending edit is committed first because committing can raise Changed and bump the
        // revision checked next.
        _commitPendingEdit?.Invoke(); // Commit any in-progress edit first
        if (!HasUnsavedChanges)
        {
            return;
        }
        // The revision is marked saved before writing, so a Changed raised by the save itself
        // doesn't re-arm another write.
        _savedRevision = _revision;
        _saveNow(_doc.CurrentState());
    }

    /// <summary>
    /// Treats the current document as saved — for the save the caller just
    /// performed itself, so the <see cref="AnnotationDocument.Changed"/> that
    /// save triggers does not write it a second time.
    /// </summary>
    public void MarkSaved()
    {
        _timer.Stop();
        // Any edit after this point bumps _revision again and autosaves normally.
        _savedRevision = _revision;
    }

    /// <summary>Cancels any pending autosave and detaches — no final write.</summary>
    public void Stop()
    {
        // Setting the flag makes a tick already queued on the dispatcher return without saving.
        _stopped = true;
        _timer.Stop();
        _doc.Changed -= OnChanged;
    }

    public void Dispose() => Stop();

    private void OnChanged()
    {
        _revision++;
        // Stop then Start restarts the quiet period, so bursts of edits collapse into one save 800
        // ms after the last.
        _timer.Stop();
        _timer.Start();
    }

    private async void OnIdle(object? sender, EventArgs e)
    {
        _timer.Stop();
        if (_stopped || !HasUnsavedChanges)
        {
            return;
        }
        // Only one background save runs at a time; the tick re-arms and retries after another
        // interval.
        if (_inFlight is { IsCompleted: false })
        {
            // The previous save is still running; try again when it lands.
            _timer.Start();
            return;
        }
        // The revision is captured before the snapshot, so edits made while saving stay unsaved
        // and trigger a later save.
        _savedRevision = _revision;
        _inFlight = _saveInBackground(_doc.CurrentState());
        // async void: an exception thrown by the save surfaces on the dispatcher rather than being
        // observed here.
        await _inFlight;
    }
}
