using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CaptainsDeck.Core.IO;

/// <summary>
/// One throttle for every byte the app moves, wherever the bytes go: across the wire, across a drive
/// letter, or between two folders of this computer. Three pacers draw from it separately, all,
/// upload, download, because an upload is a read of a local file and a download a write to one, so
/// "local" is not a direction at all and cannot serve as one. A transfer names which direction it is
/// in, and that pacer and the all-transfers pacer both govern it. Pause parks every transfer
/// mid-stream with nothing advancing.
///
/// The limit is bytes per second measured across a window rather than per buffer, so it holds at the
/// small buffer size that keeps Pause responsive and for a file copy's read/write alternation alike.
/// Room in a window is shared, so a second transfer takes what the first has not used.
/// </summary>
public sealed class TransferPacer
{
    long _limit;
    double _windowStart;
    long _windowBytes;

    public long Limit => Interlocked.Read(ref _limit);

    public void SetLimit(long value, double now)
    {
        // Negative values become 0, which means off.
        Interlocked.Exchange(ref _limit, Math.Max(0, value));
        // A fresh window keeps bytes counted under the old limit from being charged against the
        // new one.
        Restart(now);
    }

    /// <summary>Begin a fresh window at <paramref name="now"/>, discarding the bytes of the one before.</summary>
    public void Restart(double now)
    {
        lock (this)
        {
            _windowStart = now;
            _windowBytes = 0;
        }
    }

    /// <summary>Count <paramref name="bytes"/> against the budget at <paramref name="now"/> and return
    /// the seconds to wait: positive while the window is over its allowance, otherwise 0, including
    /// when off. Separated out so it can be tested without waiting, and takes the instant rather
    /// than reading the clock, to keep it deterministic.</summary>
    public double Add(long bytes, double now)
    {
        long limit = Limit;
        // The limit is read outside the lock. At 0 nothing is counted, so bytes moved while off
        // never become debt later.
        if (limit <= 0) return 0;
        lock (this)
        {
            // A window older than 3 s starts over. This caps unused allowance at about 3 s worth,
            // so a transfer after an idle spell cannot burst without bound.
            if (now - _windowStart > 3.0)
            {
                _windowStart = now;
                _windowBytes = 0;
            }
            _windowBytes += bytes;
            // Seconds owed is bytes counted divided by the limit, minus time elapsed. Example:
            // limit 1000, 3000 bytes counted, window 1 s old: 3.0 - 1.0 = 2 s to sleep.
            return _windowBytes / (double)limit - (now - _windowStart);
        }
    }
}

/// <summary>A transfer's place in the pacing. <see cref="Local"/> stands for everything that is neither
/// the wire nor a network file: another drive letter, or another folder of this computer.</summary>
public enum TransferKind { Local, Upload, Download }

public static class TransferControl
{
    public static event Action? Changed;

    static readonly ManualResetEventSlim s_running = new(initialState: true);
    static readonly Stopwatch s_clock = Stopwatch.StartNew();
    static readonly TransferPacer s_all = new(), s_up = new(), s_down = new();

    /// <summary>
    /// Seconds since this class was first touched, from a monotonic clock, so wall-clock changes
    /// cannot skew pacing.
    /// </summary>
    static double Now => s_clock.Elapsed.TotalSeconds;

    /// <summary>Elapsed pacing time spent paused, including a pause still in progress. A resume derives a
    /// running transfer's start by subtracting this, which moves a window's apparent extent but not its
    /// slope, so the rate a display shows is the same before and after a resume.</summary>
    public static double PausedSeconds
    {
        get { lock (s_pauseLock) return s_pausedTotal + (s_pausedSince >= 0 ? Now - s_pausedSince : 0); }
    }

    public static bool Paused
    {
        get => !s_running.IsSet;
        set
        {
            // Setting the current state does nothing, so Changed is not raised and pause time is
            // not added twice.
            if (value == Paused) return;
            if (value) s_running.Reset(); else s_running.Set();
            double now = Now;
            lock (s_pauseLock)
            {
                if (value) s_pausedSince = now;
                else if (s_pausedSince >= 0) { s_pausedTotal += now - s_pausedSince; s_pausedSince = -1; }
            }
            // Every window restarts on pause and resume, so time spent paused is not counted as
            // time that earns allowance.
            s_all.Restart(now);
            s_up.Restart(now);
            s_down.Restart(now);
            Changed?.Invoke();
        }
    }

    // The two pausing times above.

    static readonly object s_pauseLock = new();
    /// <summary>
    /// A negative s_pausedSince means not paused; any other value is the instant the current pause
    /// began.
    /// </summary>
    static double s_pausedSince = -1, s_pausedTotal;

    /// <summary>Bytes per second across every transfer; 0 is off.</summary>
    public static long LimitBytesPerSecond
    {
        get => s_all.Limit;
        set { s_all.SetLimit(value, Now); Changed?.Invoke(); }
    }

    /// <summary>Bytes per second for uploads only; 0 is off.</summary>
    public static long UploadLimitBytesPerSecond
    {
        get => s_up.Limit;
        set { s_up.SetLimit(value, Now); Changed?.Invoke(); }
    }

    /// <summary>Bytes per second for downloads only; 0 is off.</summary>
    public static long DownloadLimitBytesPerSecond
    {
        get => s_down.Limit;
        set { s_down.SetLimit(value, Now); Changed?.Invoke(); }
    }

    /// <summary>Called by gated streams with each chunk: blocks while paused, then sleeps out whatever is
    /// owed to every limit that applies, all of them advancing together. Sleeping only in the chunk that
    /// first crosses an allowance would be right for one and wrong for two: the allowance that has not
    /// crossed drifts apart, and releases a copy in a burst instead of holding it.</summary>
    public static void Wait(long bytes, CancellationToken ct, TransferKind kind = TransferKind.Local)
    {
        ct.ThrowIfCancellationRequested();
        while (!s_running.IsSet)
        {
            ct.ThrowIfCancellationRequested();
            // The 200 ms timeout re-checks the event in a loop. Wait throws
            // OperationCanceledException once ct is cancelled.
            s_running.Wait(200, ct);
        }
        // Zero-byte calls, such as a read at end of stream, still stop at a pause but charge
        // nothing.
        if (bytes <= 0) return;
        double now = Now;
        double owed = s_all.Add(bytes, now);
        // Each direction is charged to its own pacer and to the all-transfers pacer; Local is
        // charged to the all-transfers one only. Both windows were charged, so sleeping out the
        // larger debt satisfies both.
        if (kind == TransferKind.Upload) owed = Math.Max(owed, s_up.Add(bytes, now));
        else if (kind == TransferKind.Download) owed = Math.Max(owed, s_down.Add(bytes, now));
        while (owed > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Sleeping in slices of at most 0.2 s lets cancellation land within about 200 ms.
            // Example: 0.5 s owed sleeps 0.2, 0.2, 0.1.
            double slice = Math.Min(owed, 0.2);
            Thread.Sleep(TimeSpan.FromSeconds(slice));
            owed -= slice;
        }
    }
}

/// <summary>Wraps a stream being read or written with the pause point and the bandwidth limit above.
/// Reads are paced as uploads, writes as downloads.</summary>
public sealed class GatedStream : Stream
{
    Stream _inner; CancellationToken _ct;

    public GatedStream(Stream inner, CancellationToken ct)
    { _inner = inner; _ct = ct; }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }

    public override void Flush() => _inner.Flush();

    public override int Read(byte[] buffer, int offset, int count)
    {
        int n = _inner.Read(buffer, offset, count);
        // Reads are paced after the fact, on the bytes actually returned. Writes are paced before
        // the bytes go out.
        TransferControl.Wait(n, _ct, TransferKind.Upload);
        return n;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int n = await _inner.ReadAsync(buffer, cancellationToken);
        TransferControl.Wait(n, _ct, TransferKind.Upload);
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        TransferControl.Wait(count, _ct, TransferKind.Download);
        _inner.Write(buffer, offset, count);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        TransferControl.Wait(buffer.Length, _ct, TransferKind.Download);
        await _inner.WriteAsync(buffer, cancellationToken);
    }

    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void SetLength(long value) => _inner.SetLength(value);

    protected override void Dispose(bool disposing)
    {
        // The wrapper owns the inner stream and disposes it with itself.
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
