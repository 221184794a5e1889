using System.Text.Json;

namespace MelbeNor.Drawings;

/// <summary>
/// The markup outbox in one JSON file: this device's id, the waiting ops by sequence number, the
/// merged markups by sheet and uuid, and a cursor per sheet. Every change rewrites the file
/// through a temporary one, because an op may be dropped only once the server has confirmed it.
/// </summary>
internal sealed class JsonFileMarkupOutboxStore : IMarkupOutboxStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly State _state;

    public JsonFileMarkupOutboxStore(string path)
    {
        _path = path;
        _state = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State() : new State();
        if (string.IsNullOrEmpty(_state.DeviceId)) Change(s => s.DeviceId = Guid.NewGuid().ToString());
    }

    /// <summary>Stable for as long as the file exists.</summary>
    public string DeviceId() { lock (_gate) return _state.DeviceId; }

    public IReadOnlyList<MarkupOp> AllOps() { lock (_gate) return _state.Ops.OrderBy(o => o.Seq).ToList(); }

    public void PutOps(IEnumerable<MarkupOp> ops) => Change(s =>
    {
        foreach (var op in ops)
        {
            s.Ops.RemoveAll(o => o.Seq == op.Seq);
            s.Ops.Add(op);
        }
    });

    public void DeleteOps(IEnumerable<int> seqs) => Change(s =>
    {
        var drop = seqs.ToHashSet();
        s.Ops.RemoveAll(o => drop.Contains(o.Seq));
    });

    public int NextSeq()
    {
        var next = 0;
        Change(s => next = ++s.LastSeq);
        return next;
    }

    public IReadOnlyList<LocalMarkup> Markups(int sheet) { lock (_gate) return _state.Markups.Where(m => m.SheetRevisionId == sheet).ToList(); }

    public LocalMarkup? Markup(int sheet, string uuid)
    {
        lock (_gate) return _state.Markups.FirstOrDefault(m => m.SheetRevisionId == sheet && m.Uuid == uuid);
    }

    public void PutMarkups(IEnumerable<LocalMarkup> rows) => Change(s =>
    {
        foreach (var row in rows)
        {
            s.Markups.RemoveAll(m => m.SheetRevisionId == row.SheetRevisionId && m.Uuid == row.Uuid);
            s.Markups.Add(row);
        }
    });

    public void DeleteMarkups(int sheet, IEnumerable<string> uuids) => Change(s =>
    {
        var drop = uuids.ToHashSet();
        s.Markups.RemoveAll(m => m.SheetRevisionId == sheet && drop.Contains(m.Uuid));
    });

    public string? Cursor(int sheet) { lock (_gate) return _state.Cursors.GetValueOrDefault(sheet); }

    public void SetCursor(int sheet, string since) => Change(s => s.Cursors[sheet] = since);

    private void Change(Action<State> change)
    {
        lock (_gate)
        {
            change(_state);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_state));
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
    }

    private sealed class State
    {
        public string DeviceId { get; set; } = "";
        public int LastSeq { get; set; }
        public List<MarkupOp> Ops { get; set; } = [];
        public List<LocalMarkup> Markups { get; set; } = [];
        public Dictionary<int, string> Cursors { get; set; } = [];
    }
}
