namespace CaptainsDeck.Core.Operations;

/// <summary>
/// Job slots: at most <see cref="Limit"/> jobs run at once, the rest wait in arrival order
/// until one leaves. Safe to use from any thread.
/// </summary>
public sealed class TransferQueue
{
    private readonly object _lock = new();
    private readonly LinkedList<TaskCompletionSource<bool>> _waiting = new();
    private int _limit = 1;
    private int _running;

    /// <summary>
    /// How many jobs may run at once; one until set, so a queue nobody configures (the admin
    /// helper's) runs its jobs one after another. Raising it lets waiting jobs in at once.
    /// </summary>
    public int Limit
    {
        get { lock (_lock) return _limit; }
        set { lock (_lock) { _limit = Math.Max(1, value); } Release(); }
    }

    public int Running { get { lock (_lock) return _running; } }

    public int Waiting { get { lock (_lock) return _waiting.Count; } }

    /// <summary>
    /// Takes a slot, waiting for one when all are busy. True once the slot is held (pair it with
    /// <see cref="Leave"/>); false when <paramref name="ct"/> was cancelled first, and then no slot
    /// is held. The task completes at once when a slot is free.
    /// </summary>
    public Task<bool> EnterAsync(CancellationToken ct)
    {
        TaskCompletionSource<bool> tcs;
        LinkedListNode<TaskCompletionSource<bool>> node;
        lock (_lock)
        {
            if (ct.IsCancellationRequested) return Task.FromResult(false);
            if (_running < _limit && _waiting.Count == 0) { _running++; return Task.FromResult(true); }
            // Continuations run off the granting thread, so Leave never runs a waiter's job inline.
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            node = _waiting.AddLast(tcs);
        }
        ct.Register(() =>
        {
            // Only a job still in the line gives up; one already granted keeps its slot.
            lock (_lock)
            {
                if (node.List == null) return;
                _waiting.Remove(node);
            }
            tcs.TrySetResult(false);
        });
        return tcs.Task;
    }

    /// <summary>Gives a slot back and lets the next waiting job in.</summary>
    public void Leave()
    {
        lock (_lock) { if (_running > 0) _running--; }
        Release();
    }

    private void Release()
    {
        var granted = new List<TaskCompletionSource<bool>>();
        lock (_lock)
        {
            while (_running < _limit && _waiting.First is { } first)
            {
                _waiting.RemoveFirst();
                _running++;
                granted.Add(first.Value);
            }
        }
        foreach (var tcs in granted) tcs.TrySetResult(true);
    }
}
