using System.Diagnostics;
using CaptainsDeck.Core.Diagnostics;
using Microsoft.UI.Xaml.Media;

namespace CaptainsDeck.App.Diagnostics;

/// <summary>
/// Frame timing off the WinUI composition clock plus input-to-frame latency; the bench runner's
/// measurement source.
/// </summary>
public sealed class PerfMonitor
{
  private readonly Stopwatch _clock = Stopwatch.StartNew();
  /// <summary>
  /// -1 means no previous frame, so the first frame yields no interval.
  /// </summary>
  private double _lastFrame = -1;
  /// <summary>
  /// -1 means no input waiting for a frame.
  /// </summary>
  private double _pendingInput = -1;
  private readonly List<TaskCompletionSource> _frameWaiters = new();
  public event System.Action? Frame;

  public double NowMs => _clock.Elapsed.TotalMilliseconds;

  public bool Enabled
  {
    get => _enabled;
    set
    {
      if (_enabled == value) return;
      // Clearing _lastFrame keeps the time spent disabled out of the interval stats.
      _enabled = value; _lastFrame = -1;
      // The equality check above prevents a double subscription to Rendering.
      if (value) CompositionTarget.Rendering += OnRendering;
      else CompositionTarget.Rendering -= OnRendering;
    }
  }
  private bool _enabled;

  /// <summary>Marks an input event (key press) whose next composed frame completes the round trip.</summary>
  public void MarkInput()
  {
    if (_enabled && _pendingInput < 0) _pendingInput = NowMs;   // first event wins; coalesced events share one frame
  }

  /// <summary>Time spent in the key handler itself, input to return, for the bench report.</summary>
  public void AddHandlerTime(double ms) { if (_enabled) HandlerTime.Add(ms); }

  public void Reset()
  {
    Frames.Clear(); InputLatency.Clear(); HandlerTime.Clear(); _lastFrame = -1; _pendingInput = -1;
  }

  /// <summary>Completes on the next composed frame (enables the monitor if it was off).</summary>
  public Task NextFrameAsync()
  {
    // Turning the monitor on guarantees a Rendering callback will complete this waiter; it stays
    // on afterwards.
    Enabled = true;
    var tcs = new TaskCompletionSource();
    _frameWaiters.Add(tcs);
    return tcs.Task;
  }

  private void OnRendering(object? sender, object e)
  {
    double now = NowMs;
    if (_lastFrame >= 0)
    {
      double dt = now - _lastFrame;
      // Gaps of 2 s or more, such as a suspended window, are left out of the stats.
      if (dt < 2000) Frames.Add(dt);
    }
    _lastFrame = now;
    if (_pendingInput >= 0) { InputLatency.Add(now - _pendingInput); _pendingInput = -1; }
    // After 120 frames, take their median as the measured refresh interval.
    if (Frames.Count == 120) RefreshMs = Frames.Percentile(50);
    if (_frameWaiters.Count > 0)
    {
      // Continuations run synchronously in TrySetResult, so waiters they add land in the cleared
      // list for the next frame.
      var waiters = _frameWaiters.ToArray();
      _frameWaiters.Clear();
      foreach (var tcs in waiters) tcs.TrySetResult();
    }
    Frame?.Invoke();
  }

  /// <summary>The display's refresh interval, measured; 60 Hz is assumed until enough frames
  /// have been seen.</summary>
  public double RefreshMs { get; private set; } = 1000.0 / 60;

  /// <summary>
  /// A frame counts as dropped above 1.5 refresh intervals, e.g. above 25 ms at 60 Hz.
  /// </summary>
  public int DroppedFrames => Frames.CountAbove(RefreshMs * 1.5);

  public SampleStats Frames { get; } = new();            // inter-frame interval, ms
  public SampleStats InputLatency { get; } = new();       // input event → the frame that showed it, ms
  public SampleStats HandlerTime { get; } = new();        // time inside the key handler, ms

  public string Summary()
  {
    var ci = System.Globalization.CultureInfo.InvariantCulture;
    double fps = Frames.Count == 0 ? 0 : 1000.0 / Frames.Mean;
    return string.Create(ci, $"""
      fps {fps:0} (refresh {1000.0 / RefreshMs:0} Hz)  frames {Frames.Summary("ms")}  dropped {DroppedFrames}
      input→frame {InputLatency.Summary("ms")}
      key handler {HandlerTime.Summary("ms")}
      """);
  }
}
