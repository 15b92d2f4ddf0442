/*
 * Runs a scripted benchmark against the main window and writes a timing report. For each of two
 * list implementations it navigates to a path (a synthetic 100k source by default), scrolls,
 * replays key repeats, marks and re-sorts. Each step resets the window's PerfMonitor, waits on
 * composed frames through NextFrameAsync, and turns the monitor's frame, input-latency and handler
 * statistics into one report line. Every line goes into an in-memory report and is also echoed to
 * app.log. The report is then written to bench-latest.txt plus a timestamped copy; on failure the
 * partial report and the exception are written instead.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Input;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Core.Sorting;
using Microsoft.UI.Xaml.Media;

namespace CaptainsDeck.App.Diagnostics;

/// <summary>
/// The repeatable performance check: drive the app through the same paths a captain does (open synthetic
/// 100k-file folder, sort, scroll, arrow-key-repeat) and record frame timing, so a change has
/// a number next to it instead of a guess. Writes one report per run.
/// </summary>
public sealed class BenchRunner(MainWindow window, AppOptions options)
{
  /// <summary>
  /// Static, so it also blocks overlapping runs from separate BenchRunner instances; it is cleared
  /// in the finally block.
  /// </summary>
  private static bool s_running;
  private readonly StringBuilder _report = new();

  public async Task RunAsync()
  {
    if (s_running) return;
    s_running = true;
    var perf = window.Perf;
    // Remembered so finally can restore it, since Frames() switches the monitor on through
    // NextFrameAsync anyway.
    bool perfWas = perf.Enabled;
    try
    {
      string path = options.BenchPath ?? "synthetic://100000";
      Line($"Captain's Deck M0 bench  {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
      Line($"machine {System.Environment.MachineName}  os {System.Environment.OSVersion.VersionString}  cpus {System.Environment.ProcessorCount}");
      Line($"window {window.AppWindow.Size.Width}x{window.AppWindow.Size.Height}  scale {window.Content.XamlRoot?.RasterizationScale:0.##}  theme {window.Themes.Current.Def.Name}  source {path}");

      perf.Enabled = true;
      await Frames(90);                         // let a 100k enumeration + first sort settle out of the idle baseline
      perf.Reset();
      await Frames(120);
      // Hz is derived from the median idle frame interval: a p50 of 16.67 ms prints 60 Hz.
      Line($"refresh ≈ {1000.0 / perf.Frames.Percentile(50):0.#} Hz (idle frame p50 {perf.Frames.Percentile(50):0.00} ms)");
      Line("");

      foreach (var impl in new[] { ListImpl.Deck, ListImpl.ListView })
      {
        window.SetListImpl(impl);
        PaneView pane = window.ActivePane;
        Line($"=== {impl} ===");

        // Load the synthetic 100k folder and time the two halves plus the first frame after them.
        var sw = Stopwatch.StartNew();
        await pane.NavigateAsync(path);
        double loadMs = sw.Elapsed.TotalMilliseconds;
        await Frames(1);
        // Same stopwatch as loadMs, so the first-frame figure includes the load time plus the wait
        // for one composed frame.
        double loadFrameMs = sw.Elapsed.TotalMilliseconds;
        var tab = pane.ActiveTab;
        Line($"load {tab.Model.Count:#,0} items: enumerate {tab.LastListMs:0.0} ms, sort {tab.Model.LastSortMs:0.0} ms, total {loadMs:0.0} ms, first frame {loadFrameMs:0.0} ms");

        await Frames(30);                          // settle after the initial thumbnail burst
        // Scrolling, smooth and flick.
        await Measure("scroll smooth 12 px/frame (3 s)", async () =>
        {
          var t = Stopwatch.StartNew();
          while (t.ElapsedMilliseconds < 3000) { pane.List.ScrollByPixels(12); await Frames(1); }
        });
        await Measure("scroll fast 600 px/frame (3 s)", async () =>
        {
          var t = Stopwatch.StartNew();
          while (t.ElapsedMilliseconds < 3000)
          {
            // Within 1 px of the bottom, it scrolls back by the whole maximum offset so the flick
            // keeps moving for the full 3 s.
            if (pane.List.ScrollOffset >= pane.List.MaxScrollOffset - 1) pane.List.ScrollByPixels(-pane.List.MaxScrollOffset);
            else pane.List.ScrollByPixels(600);
            await Frames(1);
          }
        });

        // Arrow-key repeat at common key-repeat rates.
        tab.Model.MoveToStart();
        await Frames(5);
        // The interval argument sets the rate: 30 ms ≈ 33 Hz, 16 ms ≈ 60 Hz, 50 ms = 20 Hz.
        await Measure("key repeat Down @ 33 Hz (4 s)", () => KeyRepeat(Windows.System.VirtualKey.Down, 30, 4000));
        await Measure("key repeat Down @ 60 Hz (3 s)", () => KeyRepeat(Windows.System.VirtualKey.Down, 16, 3000));
        await Measure("key repeat PageDown @ 20 Hz (3 s)", () => KeyRepeat(Windows.System.VirtualKey.PageDown, 50, 3000));
        await Measure("key repeat Space (mark) @ 33 Hz (3 s)", () => KeyRepeat(Windows.System.VirtualKey.Space, 30, 3000));
        await Measure("shift+down range mark @ 33 Hz (2 s)", () => KeyRepeat(Windows.System.VirtualKey.Down, 30, 2000, shift: true));

        // Marking across the whole list.
        await Timed("mark all (Ctrl+A)", () => tab.Model.MarkAll());
        await Timed("invert marks", () => tab.Model.InvertMarks());
        await Timed("clear marks", tab.Model.ClearMarks);

        // Re-sort by several columns.
        tab.Model.SetCursor(tab.Model.Count / 2);
        await Frames(3);
        // Kind is listed twice so the same column is toggled a second time. Each resulting spec,
        // including its direction, comes from Toggle and is printed by TimedSort.
        foreach (var col in new[] { SortColumn.Name, SortColumn.Size, SortColumn.Modified, SortColumn.Kind, SortColumn.Kind })
        {
          await TimedSort(tab.Model, tab.Model.Sort.Toggle(col));
        }
        Line("");
      }

      window.SetListImpl(ListImpl.Deck);        // leave the captain on their own list
      string reportText = _report.ToString();
      AppLog.Write("bench-latest.txt", reportText);
      AppLog.Write($"bench-{System.DateTime.Now:yyyyMMdd-HHmmss}.txt", reportText);
      AppLog.Info("bench finished");
    }
    catch (System.Exception ex)
    {
      AppLog.Crash("bench", ex);
      AppLog.Write("bench-latest.txt", (_report?.ToString() ?? "") + "\nFAILED: " + ex);
    }
    finally
    {
      perf.Enabled = perfWas;
      s_running = false;
      // Inside finally, so the window also closes after a failed run when ExitAfterBench is set.
      if (options.ExitAfterBench) window.Close();
    }
  }

  private async Task KeyRepeat(Windows.System.VirtualKey key, int intervalMs, int durationMs, bool shift = false)
  {
    // Drive the key handler at a fixed rate, marking each input so the latency to the next
    // composed frame is measured.
    var perf = window.Perf;
    var t = Stopwatch.StartNew();
    // next advances by a fixed interval rather than from the current time. Because it is only
    // checked once per frame, at most one key fires per frame. At 16 ms against 16.7 ms frames,
    // next lags behind, so a key fires on every frame without bursts.
    double next = 0;
    while (t.ElapsedMilliseconds < durationMs)
    {
      if (t.Elapsed.TotalMilliseconds >= next)
      {
        next += intervalMs;
        var handler = Stopwatch.StartNew();
        // Marked before the handler runs, so the input-to-frame latency includes handler time.
        perf.MarkInput();
        window.Keys.Handle(key, new KeyMods(false, shift, false));
        perf.AddHandlerTime(handler.Elapsed.TotalMilliseconds);
      }
      await Frames(1);
    }
  }

  private async Task Measure(string name, Func<Task> body)
  {
    var perf = window.Perf;
    perf.Reset();
    await body();
    // Frames per second come from the mean interval: a 20 ms mean gives 50 fps. It is 0 when no
    // frame arrived.
    double fps = perf.Frames.Count == 0 ? 0 : 1000.0 / perf.Frames.Mean;
    // The input-latency part is appended only when MarkInput recorded samples, which in practice
    // means the key-repeat measurements.
    Line(FormattableString.Invariant($"{name,-40} fps {fps,5:0.0}  frame p50 {perf.Frames.Percentile(50),6:0.00} p95 {perf.Frames.Percentile(95),6:0.00} p99 {perf.Frames.Percentile(99),6:0.00} max {perf.Frames.Max,7:0.00} ms  dropped {perf.DroppedFrames,4}/{perf.Frames.Count,-4}")
          + (perf.InputLatency.Count > 0 ? FormattableString.Invariant($"  input→frame p50 {perf.InputLatency.Percentile(50):0.00} p95 {perf.InputLatency.Percentile(95):0.00} max {perf.InputLatency.Max:0.00} ms  handler p95 {perf.HandlerTime.Percentile(95):0.00} ms") : ""));
  }

  /// <summary>
  /// Times the synchronous action, then the same stopwatch up to the next frame. The extra value is
  /// appended only when both extraFormat and extra are given.
  /// </summary>
  private async Task Timed(string name, System.Action action, string? extraFormat = null, System.Func<double>? extra = null)
  {
    var sw = Stopwatch.StartNew();
    action();
    double ms = sw.Elapsed.TotalMilliseconds;
    await Frames(1);
    Line($"{name,-40} handler {ms,7:0.0} ms  → next frame {sw.Elapsed.TotalMilliseconds:0.0} ms{(extraFormat != null && extra != null ? " " + string.Format(CultureInfo.InvariantCulture, extraFormat, extra()) : "")}");
    // Ten idle frames keep this action's aftermath out of the next measurement.
    await Frames(10);
  }

  private async Task TimedSort(FileListModel model, SortSpec spec)
  {
    var perf = window.Perf;
    perf.Reset();
    var sw = Stopwatch.StartNew();
    var task = model.SetSortAsync(spec);          // returns after the value read — must be ~0
    double handlerMs = sw.Elapsed.TotalMilliseconds;
    while (!task.IsCompleted) await Frames(1);    // frames keep flowing while the worker sorts
    // Awaited after completion so a faulted sort rethrows into RunAsync's catch.
    await task;
    await Frames(1);
    double totalMs = sw.Elapsed.TotalMilliseconds;
    // The frame maximum covers only the frames seen while sorting, because the monitor was reset
    // just before the call.
    Line(FormattableString.Invariant($"{"sort " + spec.Column + (spec.Descending ? " desc" : ""),-40} UI blocked {handlerMs,6:0.0} ms  sorted+shown {totalMs,7:0.0} ms (sort {model.LastSortMs:0.0} ms)  frames meanwhile max {perf.Frames.Max:0.0} ms"));
    await Frames(10);
  }

  private async Task Frames(int n)
  {
    // Each await takes a fresh waiter, which the next Rendering callback completes.
    for (int i = 0; i < n; i++) await window.Perf.NextFrameAsync();
  }

  /// <summary>
  /// Every report line is also echoed to app.log with a bench prefix.
  /// </summary>
  private void Line(string s) { _report.AppendLine(s); AppLog.Info("bench: " + s); }
}
