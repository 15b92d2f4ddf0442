using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Settings;
using CaptainsDeck.Providers.Search;

namespace CaptainsDeck.App.Operations;

/// <summary>Find files (Alt+F7): runs a search into a result tab, hands result tabs to the other pane,
/// and saves searches so they can be run again from the sidebar.</summary>
public sealed class FindController
{
    private readonly MainWindow _window;
    public FindController(MainWindow window) => _window = window;

    // Filters survive between searches — keep the last options object for the next open.
    private static SearchOptions? s_last;

    /// <summary>Opens the filter dialog; results land in a new tab of the active pane, or of the other
    /// one when the dialog asks for it. A remote (URL) path is searched as it is; anything else from its
    /// local path, or from the user profile when there is none.</summary>
    public async Task ShowAsync()
    {
        PaneView pane = _window.ActivePane;
        Core.Panes.PaneTab? tab = pane.ActiveTab;
        // A URL is searched as is only if it parses as a remote endpoint and is neither inside an
        // archive nor a search tab. Otherwise the search uses the tab's local path, or the user
        // profile when it has none.
        string root = tab is { } t && Providers.Remote.RemoteEndpoint.TryParse(t.Path, out _, out _) && t.Path.Contains("://", StringComparison.Ordinal)
            && Providers.Archives.Archives.ArchiveOf(t.Path) == null && !t.Path.StartsWith("search://", StringComparison.Ordinal)
            ? t.Path : tab?.Provider.GetLocalPath(tab.Path) ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        (SearchOptions? options, bool searchOtherPane) = await _window.Dialogs.ShowSearchAsync((s_last ?? new SearchOptions()) with { Root = root });
        if (options == null) return;
        // Only a confirmed dialog is remembered; cancelling keeps the previous filters.
        s_last = options;
        var job = SearchProvider.Start(options);
        await (searchOtherPane ? _window.InactivePane : pane).NewTabAsync(SearchProvider.PathFor(job));
    }

    public async Task<bool> SendResultsToOtherPaneAsync()
    {
        string? path = _window.ActivePane.ActiveTab?.Path;
        if (path == null || SearchProvider.JobFor(path) == null) return false;
        await _window.InactivePane.NewTabAsync(path);
        return true;
    }

    public async Task RunSavedAsync(SavedSearch saved)
    {
        SearchOptions options = saved.ToOptions();
        // Only local roots are checked. A missing folder shows a hint and opens no tab, and remote
        // roots are left to the search itself.
        if (!options.Root.Contains("://", StringComparison.Ordinal) && !Directory.Exists(options.Root))
        {
            _window.ActivePane.ShowHint($"\"{saved.Name}\": {options.Root} isn't there", false);
            return;
        }
        SearchJob job = SearchProvider.Start(options);
        await _window.ActivePane.NewTabAsync(SearchProvider.PathFor(job));
    }

    public async Task SaveCurrentAsync()
    {
        string? path = _window.ActivePane.ActiveTab?.Path;
        if (path == null || SearchProvider.JobFor(path) is not { } job)
        {
            _window.ActivePane.ShowHint("Open a search result tab first (Alt+F7)", false);
            return;
        }
        SearchOptions o = job.Options;
        string suggested = o.Text.Length > 0 ? "\"" + o.Text + "\" in " + Path.GetFileName(o.Root.TrimEnd('\\', '/')) : o.Names + " in " + Path.GetFileName(o.Root.TrimEnd('\\', '/'));
        DialogResult result = await _window.Dialogs.ShowAsync(new DialogSpec("Save search", "Name (it shows in the sidebar under Searches):")
                { Input = suggested, Buttons = ["Save", "Cancel"], CancelButton = 1 });
        if (result is not { Button: 0 } || string.IsNullOrWhiteSpace(result.Input)) return;
        var saved = _window.Settings.Current.SavedSearches;
        // Saving over a name that differs only in case replaces that entry, so names stay unique
        // ignoring case.
        saved.RemoveAll(x => x.Name.Equals(result.Input.Trim(), StringComparison.OrdinalIgnoreCase));
        saved.Add(SavedSearch.From(result.Input.Trim(), o));
        _window.Settings.NotifyPlacesChanged();
        _window.Settings.SaveSoon();
        _window.ActivePane.ShowHint($"Saved \"{result.Input.Trim()}\" (sidebar → Searches)", true);
    }

    /// <summary>Escape in a search-results tab: first stop the running search.
    /// Returns false when there's nothing running, so the caller closes the tab instead.</summary>
    public static bool StopIfRunning(string? path)
    {
        // False both for non-search tabs and for searches that have already finished.
        if (path == null || SearchProvider.JobFor(path) is not { Running: true } job) return false;
        job.Cancel();
        return true;
    }
}
