/*
 * Records what plugins send to the host so tests can check it. Notifications are queued and
 * signalled through a semaphore that NextNoteAsync waits on, status titles are kept by item id,
 * and log lines are queued. Providers go into and out of a real registry. Every prompt and
 * clipboard read answers null, shell commands are off, and no setting exists.
 */
using System.Collections.Concurrent;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Plugins;

namespace CaptainsDeck.Tests.Plugins;

/// <summary>
/// The app's side of the plugin contract, as little as the tests need: notifications and status items
/// are recorded, locations go into a real <see cref="ProviderRegistry"/>, and every question is
/// answered "cancel".
/// </summary>
internal sealed class TestPluginHost : IPluginHost
{
    /// <summary>
    /// Starts at zero; each Notify releases it once, so its count is the number of wake-ups not yet
    /// used.
    /// </summary>
    private readonly SemaphoreSlim _noted = new(0);

    public ProviderRegistry Registry { get; } = new();
    public ConcurrentQueue<(string Title, string Message)> Notes { get; } = new();
    public ConcurrentDictionary<string, string> StatusItems { get; } = new();
    public ConcurrentQueue<string> LogLines { get; } = new();

    /// <summary>The next notification, however the plugin got round to it.</summary>
    public async Task<(string Title, string Message)> NextNoteAsync(int seen)
    {
        // The count is checked again after each wake-up, so the method returns only once note
        // number seen exists. Each wait fails the test after ten seconds. For example, seen = 1
        // with one note queued waits for the second Notify, then returns that second note.
        while (Notes.Count <= seen)
            Assert.True(await _noted.WaitAsync(TimeSpan.FromSeconds(10)), "no notification came");
        return Notes.ElementAt(seen);
    }

    public void Log(string pluginId, string level, string message) => LogLines.Enqueue($"{pluginId} {level}: {message}");

    public void Notify(string pluginName, string title, string message)
    {
        Notes.Enqueue((title, message));
        _noted.Release();
    }

    public Task<string?> QuickPickAsync(string pluginName, string title, string placeholder, IReadOnlyList<string> items) =>
        Task.FromResult<string?>(null);

    public Task<string?> InputBoxAsync(string pluginName, string title, string placeholder, string value) =>
        Task.FromResult<string?>(null);

    public Task<string?> ClipboardReadAsync() => Task.FromResult<string?>(null);
    public Task ClipboardWriteAsync(string text) => Task.CompletedTask;
    public bool ShellCommandsEnabled => false;
    public string? GetSetting(string key) => null;
    public IReadOnlyList<string> SettingKeys() => [];

    public void StatusBarChanged(string pluginId, string itemId, string title, string icon, bool removed)
    {
        // The title overwrites any earlier one under the same item id; the icon and plugin id are
        // not kept.
        if (removed) StatusItems.TryRemove(itemId, out _);
        else StatusItems[itemId] = title;
    }

    public void RegisterProvider(IZenithProvider provider) => Registry.Register(provider);

    /// <summary>
    /// Only JsProvider instances whose Scheme matches are removed.
    /// </summary>
    public void UnregisterProvider(string scheme) => Registry.Unregister(p => p is JsProvider j && j.Scheme == scheme);
}
