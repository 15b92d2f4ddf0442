using CaptainsDeck.App.Diagnostics;
using Velopack;

namespace CaptainsDeck.App.Updates;

/// <summary>
/// Updates through Velopack: checks the release feed, downloads a newer release in the background,
/// and hands it to Velopack's updater to apply once the app has exited. Only an installed copy can
/// update itself; a copy run from a build folder reports its assembly version and finds nothing.
/// </summary>
public sealed class UpdateService
{
    /// <summary>The release feed, on the product's home site.</summary>
    private const string DefaultFeed = "https://www.product-home.example/releases/windows";

    private readonly UpdateManager _manager;
    private UpdateInfo? _ready;

    public UpdateService() => _manager = new UpdateManager(Feed);

    public string Feed => DefaultFeed;

    public bool IsInstalled => _manager.IsInstalled;

    public string CurrentVersion =>
        _manager.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The downloaded release waiting to be applied, or null.</summary>
    public string? AvailableVersion => _ready?.TargetFullRelease.Version.ToString();

    /// <summary>Looks for a newer release and downloads it. Returns its version, or null when there is
    /// none (or this copy isn't installed). Network and feed errors are thrown to the caller.</summary>
    public async Task<string?> CheckAsync()
    {
        if (!IsInstalled) return null;
        var info = await _manager.CheckForUpdatesAsync();
        if (info == null) return null;
        await _manager.DownloadUpdatesAsync(info);
        _ready = info;
        AppLog.Info($"update {AvailableVersion} downloaded");
        return AvailableVersion;
    }

    /// <summary>Has Velopack's updater wait for this process to exit, apply the downloaded release and
    /// start the app again. False when nothing is downloaded or the updater couldn't be started.</summary>
    public bool ApplyAfterExit()
    {
        if (_ready == null) return false;
        try
        {
            _manager.WaitExitThenApplyUpdates(_ready.TargetFullRelease, silent: true, restart: true, []);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Info("update apply: " + e.Message);
            return false;
        }
    }
}
