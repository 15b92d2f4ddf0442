using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Settings;
using Microsoft.UI.Dispatching;

namespace CaptainsDeck.App.Settings;

/// <summary>
/// Holds the one settings object, loads it at start, and saves it shortly after changes. The path may be
/// given; otherwise the %CD_AGENT_DIR% redirect or the store's default path is used. Saves that fail on
/// file access are logged, not thrown.
/// </summary>
public sealed class SettingsService
{
    private readonly SettingsStore _store;
    private DispatcherQueueTimer? _timer;

    public SettingsService(string? path = null)
    {
        var dir = Environment.GetEnvironmentVariable("CD_AGENT_DIR");
        // An explicit path wins. Otherwise CD_AGENT_DIR sends the file to settings.json in that
        // folder.
        path ??= dir is null ? SettingsStore.DefaultPath : Path.Combine(dir, "settings.json");
        _store = new SettingsStore(path);

        Current = _store.Load();
        if (_store.LoadProblem is { } damaged)
            AppLog.Info("settings: damaged file set aside (" + damaged + ")");

        // Move a wrong-for-its-version default to its new value, and persist it right away.
        if (AppSettings.UpgradeDefaults(Current))
        {
            AppLog.Info("settings: new defaults applied (folder conflicts: ask; transfers at once: no limit)");
            SaveNow();
        }
    }

    public AppSettings Current { get; }
    public string FilePath => _store.FilePath;

    /// <summary>Raised when the list of places changed, so the sidebar repaints itself.</summary>
    public event Action? PlacesChanged;

    public void NotifyPlacesChanged()
    {
        PlacesChanged?.Invoke();
        SaveSoon();
    }

    /// <summary>Schedule a save a little way in, so a small window drag does not write the file many times.</summary>
    public void SaveSoon()
    {
        if (_timer is null)
        {
            var queue = DispatcherQueue.GetForCurrentThread();
            // A thread without a dispatcher queue has nothing to time on, so the save happens at
            // once and no timer is kept.
            if (queue is null)
            {
                SaveNow();
                return;
            }
            // The timer stays bound to the queue of the first thread that schedules a save.
            _timer = queue.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(800);
            _timer.IsRepeating = false;
            _timer.Tick += (_, _) => SaveNow();
        }
        // Restarting pushes the save back, so a burst of calls writes once, 800 ms after the last.
        _timer.Stop();
        _timer.Start();
    }

    public void SaveNow()
    {
        // Cancels any pending tick so the same state is not written a second time.
        _timer?.Stop();
        try
        {
            _store.Save(Current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Info("settings: save failed: " + ex.Message);
        }
    }
}
