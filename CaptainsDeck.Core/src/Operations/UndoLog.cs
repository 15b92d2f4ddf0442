namespace CaptainsDeck.Core.Operations;

/// <summary>
/// The last operations, newest last, at most <c>capacity</c> of them; undo takes back the newest.
/// </summary>
public sealed class UndoLog(int capacity)
{
    private readonly LinkedList<UndoEntry> _entries = new();
    private readonly object _lock = new();

    public UndoEntry? Last { get { lock (_lock) return _entries.Last?.Value; } }

    public void Push(UndoEntry entry)
    {
        lock (_lock)
        {
            _entries.AddLast(entry);
            // The oldest entry drops out once the log is full.
            while (_entries.Count > Math.Max(1, capacity)) _entries.RemoveFirst();
        }
    }

    /// <summary>
    /// Takes back the newest entry, its steps in reverse order: a move goes back, something put in a
    /// new place is removed, a new folder is removed while it is empty. A deleted item comes back only
    /// through the Recycle Bin, which the shell owns, so its step is left to the caller, who restores
    /// it after this returns. A step that throws goes to <paramref name="onError"/>, whose answer is
    /// null when the step is done after all (retried or skipped) and otherwise the reason, which stops
    /// the undo and is returned. The entry leaves the log either way, because steps already taken back
    /// can't be taken back twice.
    /// </summary>
    public async Task<string?> UndoAsync(Func<UndoStep, Exception, Task<string?>> onError)
    {
        UndoEntry? entry;
        lock (_lock)
        {
            entry = _entries.Last?.Value;
            if (entry != null) _entries.RemoveLast();
        }
        if (entry == null) return null;
        for (int i = entry.Steps.Count - 1; i >= 0; i--)
        {
            var step = entry.Steps[i];
            Exception? failure = null;
            try { await Task.Run(() => Revert(step)); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { failure = ex; }
            if (failure != null && await onError(step, failure) is { } reason) return reason;
        }
        return null;
    }

    private static void Revert(UndoStep step)
    {
        string after = step.NewPath ?? "";
        switch (step.Kind)
        {
            case UndoKind.Move:
                // Never onto something that took the old place meanwhile.
                if (File.Exists(step.Path) || Directory.Exists(step.Path))
                    throw new IOException($"'{step.Path}' exists again.");
                if (Directory.Exists(after)) Directory.Move(after, step.Path);
                else File.Move(after, step.Path);
                break;
            case UndoKind.Copy:
                var info = new FileInfo(after);
                if (!info.Exists && !Directory.Exists(after)) throw new FileNotFoundException($"'{after}' is gone.", after);
                // A link goes by itself; its target is not part of the copy.
                if (info.Attributes.HasFlag(FileAttributes.Directory) && info.LinkTarget == null) Directory.Delete(after, recursive: true);
                else if (info.Attributes.HasFlag(FileAttributes.Directory)) Directory.Delete(after);
                else File.Delete(after);
                break;
            case UndoKind.NewFolder:
                // Not recursive: what was put in the folder since is not part of this undo.
                Directory.Delete(after);
                break;
        }
    }
}
