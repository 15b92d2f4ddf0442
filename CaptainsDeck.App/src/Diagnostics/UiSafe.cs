using Microsoft.UI.Dispatching;

namespace CaptainsDeck.App.Diagnostics;

/// <summary>
/// Runs UI work so a non-fatal exception is logged to the crash log and handed to the Report
/// callback instead of taking the app down. Out-of-memory still propagates.
/// </summary>
public static class UiSafe
{
  /// <summary>
  /// When null, exceptions are only logged.
  /// </summary>
  public static System.Action<System.Exception>? Report { get; set; }

  /// <summary>
  /// TryEnqueue returns false if the queue no longer accepts work; the work then never runs.
  /// </summary>
  public static bool SafeEnqueue(this DispatcherQueue queue, System.Action work) =>
    queue.TryEnqueue(() => Run(work));

  public static bool SafeEnqueue(this DispatcherQueue queue, DispatcherQueuePriority priority, System.Action work) =>
    queue.TryEnqueue(priority, () => Run(work));

  public static void Run(System.Action work)
  {
    try { work(); }
    catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
    {
      AppLog.Crash("ui", ex);
      // A throwing Report callback is swallowed so nothing escapes Run.
      try { Report?.Invoke(ex); } catch (System.Exception) { }
    }
  }
}
