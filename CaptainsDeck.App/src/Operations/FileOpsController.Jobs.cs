using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.System;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    public async Task ExtractHereAsync()
    {
        // A downloaded archive often sits on the server rather than on your
        // PC: extracting it there spares a round trip of the whole file.
        if (IsRemote(_window.ActivePane))
        {
            await ExtractOnServerAsync(_window.ActivePane);
            return;
        }
        if (!TryGetSelection(out var pane, out var paths, out var targetDir)) return;
        var archives = paths.Where(p => File.Exists(p) && Archives.IsArchive(p)).ToList();
        if (archives.Count == 0)
        {
            await Error("Put the cursor on an archive (.zip, .7z, .rar, .tar, .gz…) or mark some.");
            return;
        }
        // One non-zip archive among the chosen ones puts the whole batch behind the licence check,
        // and a refusal ends it without a message from here.
        if (archives.Any(a => Archives.ProviderFor(a) is not ZipProvider) && !_window.License.Require(Core.Licensing.ProFeature.Archives)) return;

        var temp = NewTempDir("extract-here");
        try
        {
            // Everything is unpacked into the temp folder first. The copy job below then brings
            // the results into the target folder, so they go through the same path as any other
            // copy.
            var targets = await RunRemoteAsync("Extracting", (report, ct) =>
            {
                var result = new List<string>();
                var slot = 0;
                foreach (var archive in archives)
                {
                    ct.ThrowIfCancellationRequested();
                    var provider = Archives.ProviderFor(archive);
                    var inside = provider.PathFor(archive, "");
                    List<FileItem> entries;
                    try
                    {
                        entries = provider.List(inside, ct).Where(i => !i.IsParentEntry).ToList();
                    }
                    catch (InvalidDataException ex) when (provider is ZipProvider)
                    {
                        AppLog.Info($"extract here: {archive}: {ex.Message}; trying the stream reader");
                        // Called only for its throw; its return value isn't used.
                        SharpArchiveProvider.ReadAsStream(archive);   // throws if the damage is past the mending
                        provider = Archives.Sharp;
                        inside = provider.PathFor(archive, "");
                        entries = provider.List(inside, ct).Where(i => !i.IsParentEntry).ToList();
                    }
                    // An empty archive adds nothing and takes no slot number. If every archive is
                    // empty, the check after the job reports it.
                    if (entries.Count == 0) continue;
                    // Each non-empty archive gets its own numbered folder, so a.zip and b.zip that
                    // both hold readme.txt land in temp\0 and temp\1 instead of colliding.
                    var work = Path.Combine(temp, (slot++).ToString(CultureInfo.InvariantCulture));
                    var stem = StemOf(archive);
                    // One entry at top level comes out as itself; several get a folder of their own.
                    var dest = entries.Count == 1 ? work : Path.Combine(work, stem);
                    Directory.CreateDirectory(dest);
                    provider.Extract(entries.Select(i => i.FullPath).ToList(), dest,
                        new InlineProgress(b => report(Path.GetFileName(archive), b)), ct);
                    // What gets copied: the single entry itself (temp\0\notes.txt), or the stem
                    // folder holding the several entries.
                    result.Add(entries.Count == 1 ? Path.Combine(work, entries[0].Name) : dest);
                }
                return result;
            });
            if (targets is null) return;
            if (targets.Count == 0) { await Error("The archive is empty."); return; }
            var result = await RunAsync("Copying", targetDir,
                e => e.CopyAsync(targets, targetDir, Cts.Token), sources: archives, logKind: "Extract");
            if (result is null) return;
            // Marks stay if the copy didn't fully succeed, so the same selection can be tried
            // again.
            if (result.Succeeded) pane.Model?.ClearMarks();
            await RefreshPaneShowing(targetDir, result.TopLevelTargets.FirstOrDefault());
            await Summarize(result, "Extract");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Info($"extract here failed ({string.Join(", ", archives.Select(Path.GetFileName))}): {ex.GetType().Name} {ex.Message}");
            await Error($"Couldn't extract: {ex.Message}" +
                "\n\nThe file may be damaged or incomplete (e.g. a download that didn't finish), or part of a split archive.");
        }
        finally
        {
            // The temp folder goes whatever the outcome. A file still locked there leaves it
            // behind rather than turning a finished extract into an error.
            try { Directory.Delete(temp, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>What an archive unpacks to: its own name for one top-level entry, a
    /// folder of that name for several.</summary>
    internal static string StemOf(string archive)
    {
        // Double suffixes come off whole: "logs.tar.gz" gives "logs", not "logs.tar". A name that
        // is only an extension, like ".zip", keeps its full name instead of becoming empty.
        var name = Path.GetFileName(archive);
        foreach (var suffix in new[] { ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return name[..^suffix.Length];
        var stem = Path.GetFileNameWithoutExtension(name);
        return stem.Length > 0 ? stem : name;
    }
    // ---- jobs: several file operations in flight, one box in front -------

    /// <summary>Bring a running job's progress back into view (from Jobs).</summary>
    public void ShowJob(int id = 0)
    {
        // Id 0 means the first background job that is actually running; queued ones are skipped.
        var job = id == 0 ? _jobs.FirstOrDefault(j => j.Background && !j.Queued) : _jobs.FirstOrDefault(j => j.Id == id);
        if (job is not null) ToForeground(job);
    }

    /// <summary>
    /// An unknown id does nothing.
    /// </summary>
    public void CancelJob(int id) => _jobs.FirstOrDefault(j => j.Id == id)?.Cts.Cancel();
    public int ActiveJobs => _jobs.Count;

    /// <summary>Ask every job to stop and wait up to five seconds for them to go.</summary>
    public async Task CancelAllJobsAsync()
    {
        foreach (var job in _jobs.ToList()) job.Cts.Cancel();
        // Polls 100 times at 50 ms, so it gives up after about five seconds even if jobs remain.
        for (var i = 0; i < 100 && _jobs.Count > 0; i++) await Task.Delay(50);
    }

    /// <summary>What the jobs are doing, for the debug log.</summary>
    public string DescribeJobs()
        => _jobs.Count == 0 ? "jobs: none"
            : $"jobs: limit {_slots.Limit}, running {_slots.Running}, waiting {_slots.Waiting} | " +
              string.Join(" | ", _jobs.Select(j => $"#{j.Id} {(j.Label.Length > 0 ? j.Label : j.Title)} {(j.Queued ? "waiting" : j.Background ? "background" : "front")}"));

    /// <summary>Repaint the Activity tab from the jobs and refresh any front box.</summary>
    private void StartJobTimer()
    {
        if (_jobTimer is null)
        {
            // Created once and reused. EndJob stops it when the last job goes, and the IsRunning
            // check restarts it.
            _jobTimer = _dq.CreateTimer();
            _jobTimer.Interval = TimeSpan.FromMilliseconds(100);
            _jobTimer.Tick += (_, _) =>
            {
                foreach (var job in _jobs)
                    if (job.Box is not null) job.UpdateBox?.Invoke(job.Box);
                RefreshActivity();
            };
        }
        if (!_jobTimer.IsRunning) _jobTimer.Start();
    }

    private void RefreshActivity()
    {
        var shown = new List<ActivityPanel.Entry>();
        var background = _jobs.Where(j => j.Background).ToList();
        // A handful on screen; the rest say so rather than crowding the page.
        foreach (var job in background.Take(6))
        {
            var title = job.Label.Length > 0 ? job.Label : job.Title;
            if (job.Queued) shown.Add(new ActivityPanel.Entry(job.Id, $"{title} · waiting", 0, job.Target is null ? "Starts when another one finishes" : $"to {job.Target}", true));
            else
            {
                // A job without a status callback shows 0 and no detail; at 0 the title is shown
                // without a percentage.
                var (fraction, detail) = job.Status?.Invoke() ?? (0, "");
                var pause = TransferControl.Paused ? " · PAUSED" : "";
                shown.Add(new ActivityPanel.Entry(job.Id, fraction > 0 ? $"{title} · {fraction:P0}{pause}" : title + pause, fraction, detail, false));
            }
        }
        // With 10 background jobs, six are listed and the sixth reads "and 5 more": itself plus
        // the four not shown.
        if (background.Count > 6 && shown.Count > 0)
        {
            // The last one stands for the rest that didn't fit on the page.
            shown[^1] = shown[^1] with { Detail = $"and {background.Count - 6 + 1:#,0} more" };
        }
        _window.Activity.Show(shown);
    }

    /// <summary>Wait for the job's slot(s); false if the job was cancelled first.</summary>
    private async Task<bool> EnterAsync(Job job, bool slot, bool admin)
    {
        // A setting of 0 or less means no limit; otherwise it is capped at MaxParallelTransfers. It is
        // recomputed on every entry, so a changed setting applies from the next job.
        _slots.Limit = _window.Settings.Current.MaxTransfers <= 0 ? int.MaxValue
            : Math.Min(_window.Settings.Current.MaxTransfers, MaxParallelTransfers);
        // Added before waiting, so a queued job is listed and can be cancelled from the Activity
        // tab.
        _jobs.Add(job);
        StartJobTimer();
        var ct = job.Cts.Token;
        var wait = EnterCore(job, slot, admin, ct);
        // A slot granted at once never marks the job as queued or shows the waiting hint.
        if (!wait.IsCompleted)
        {
            // Waiting in the queue: the job shows up in the Activity tab right away.
            job.Queued = true;
            job.Background = true;
            var running = _jobs.Count(j => !j.Queued);
            _window.ActivePane.ShowHint($"{job.Title}: waits its turn ({running} running)", important: true);
            AppLog.Info($"job #{job.Id} {job.Title}: waiting ({DescribeJobs()})");
            RefreshActivity();
        }
        var entered = await wait;
        job.Queued = false;
        if (entered) return true;
        // Cancelled while it was still waiting — it never ran.
        AppLog.Info($"job #{job.Id} {job.Title}: cancelled while waiting");
        EndJob(job);
        _window.ActivePane.ShowHint($"{job.Title} cancelled before it started", important: true);
        return false;
    }

    private void EndJob(Job job)
    {
        // A job already removed returns here, so calling EndJob twice can't release a slot twice.
        if (!_jobs.Remove(job)) return;
        job.Box?.Close();
        job.Box = null;
        if (_foreground == job) { _foreground = null; _busy = false; }
        // Each flag is cleared before its Leave, and only a held slot is released.
        if (job.HoldsAdmin) { job.HoldsAdmin = false; _adminSlots.Leave(); }
        if (job.HoldsSlot) { job.HoldsSlot = false; _slots.Leave(); }
        // A pause belongs to the running transfers; with none left it is lifted.
        if (!_jobs.Any(j => !j.Queued)) TransferControl.Paused = false;
        if (_jobs.Count == 0) _jobTimer?.Stop();
        RefreshActivity();
    }

    /// <summary>Open the progress box for a job and wire its buttons.</summary>
    private void ShowBox(Job job)
    {
        var box = _dialogs.ShowProgress(job.Title, "Cancel", job.CanBackground);
        job.Box = box;
        box.CancelRequested += () => job.Cts.Cancel();
        box.BackgroundRequested += () => ToBackground(job);
        job.UpdateBox?.Invoke(box);
    }

    private void ToBackground(Job job)
    {
        job.Box?.Close();
        job.Box = null;
        job.Background = true;
        if (_foreground == job) { _foreground = null; _busy = false; }
        RefreshActivity();
    }

    private void ToForeground(Job job)
    {
        // Only a running background job that still exists can come forward.
        if (!job.Background || job.Queued || !_jobs.Contains(job)) return;
        // Only one front box at a time, and none over another open dialog.
        if (_foreground is not null || _busy || _dialogs.IsOpen)
        {
            _window.ActivePane.ShowHint("Close the open box first");
            return;
        }
        job.Background = false;
        _foreground = job;
        _busy = true;
        RefreshActivity();
        ShowBox(job);
    }

    /// <summary>Decide a job's place as it starts: one that may run in the
    /// background goes there while another holds the front; otherwise it takes
    /// the front when that is free.</summary>
    private void Place(Job job)
    {
        // A job that can't go to the background keeps its front request even while the front is
        // taken. It just doesn't become the foreground job.
        if (!job.Background && job.CanBackground && (_foreground is not null || _busy))
            job.Background = true;
        if (job.Background)
        {
            RefreshActivity();
            return;
        }
        if (_foreground is null)
        {
            _foreground = job;
            _busy = true;
        }
    }

    // ---- links ----

    /// <summary>Symbolic links, and Windows shortcuts (.lnk — which a program
    /// understands too, and which need no privilege), either here or in the
    /// other pane.</summary>
    public async Task MakeLinksAsync(bool symbolic, bool otherPane)
    {
        var what = symbolic ? "symbolic link" : "shortcut";
        if (IsRemote(_window.ActivePane) || (otherPane && IsRemote(_window.InactivePane)))
        {
            await Error($"A {what} can only be made on local drives.");
            return;
        }
        if (!TryGetSelection(out var pane, out var sources, out var sourceDir)) return;

        var targetDir = sourceDir;
        if (otherPane)
        {
            var other = _window.InactivePane;
            var dir = other.ActiveTab?.Provider.GetLocalPath(other.ActiveTab.Path);
            if (dir is null) { await Error($"The other pane isn't a local folder: a {what} can't go there."); return; }
            targetDir = dir;
        }
        // Compared without the trailing backslash and without regard to case, so "C:\Data\" and
        // "c:\data" count as the same folder.
        var same = string.Equals(
            targetDir.TrimEnd('\\'), sourceDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        var made = new List<string>();
        var problems = new List<string>();
        var privilege = false;
        foreach (var source in sources)
        {
            // The trim lets a folder path ending in a backslash still yield its name.
            var name = Path.GetFileName(source.TrimEnd('\\'));
            var isDir = Directory.Exists(source);
            // In the same folder the link must not take its target's own name.
            var wanted =
                symbolic ? (same ? name + " (link)" : name)
                    : (same ? name + " - Shortcut.lnk" : name + ".lnk");
            var link = FreeLinkName(targetDir, wanted);
            try
            {
                if (!symbolic)
                    Interop.ShellLinks.Create(link, source);
                else if (isDir)
                    Directory.CreateSymbolicLink(link, source);
                else
                    File.CreateSymbolicLink(link, source);
                made.Add(link);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or ArgumentException)
            {
                // ERROR_PRIVILEGE_NOT_HELD: symbolic links need Developer Mode (or admin).
                if (symbolic && (ex.HResult & 0xFFFF) == 1314) privilege = true;
                else if (ex is UnauthorizedAccessException && symbolic) privilege = true;
                problems.Add($"  {name}: {ex.Message}");
            }
        }
        // Removing a link is safe (the target stays) — and it is how making one
        // can be taken back, so (like a creation) it has no confirmation.
        if (made.Count > 0)
        {
            // All links made in one run become a single undo entry, with one delete step per
            // created link.
            Undo.Push(
                new UndoEntry($"Make {what}" + (made.Count == 1 ? "" : "s"),
                    made.Select(m => new UndoStep(UndoKind.Copy, "", m)).ToList()));
            pane.Model?.ClearMarks();
            await RefreshPaneShowing(targetDir, made[0]);
            // When the links went to the other pane, the source pane is refreshed too so its
            // cleared marks show.
            if (!same) await RefreshPane(pane, null, pane.Model?.CursorIndex ?? 0);
            _window.ActivePane.ShowHint(made.Count == 1 ? "Made " + Path.GetFileName(made[0])
                : $"Made {made.Count} {what}s", important: true);
        }

        if (privilege)
        {
            var r = await _dialogs.ShowAsync(new DialogSpec("Make symbolic link",
                "Windows allows symbolic links only with Developer Mode on (Settings ▸ System ▸ For developers) or for administrators.\nMake shortcuts (.lnk) instead?")
            {
                Buttons = ["Make shortcuts", "Cancel"],
                CancelButton = 1,
            });
            // The retry makes shortcuts, which never set the privilege flag, so this can't loop.
            if (r.Button == 0) await MakeLinksAsync(symbolic: false, otherPane);
        }
        else if (problems.Count > 0)
            await Error("Not everything could be made:\n" + string.Join('\n', problems.Take(6)));
    }

    /// <summary>The next free name, given an existing one.</summary>
    private static string FreeLinkName(string dir, string wanted)
    {
        var candidate = Path.Combine(dir, wanted);
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        // Only ".lnk" is kept after the number. Symbolic names get it at the end: "x (link) (2)",
        // "report.txt - Shortcut (2).lnk".
        var ext = wanted.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ".lnk" : "";
        var stem = wanted[..^ext.Length];
        // Counts up from 2 until a name is free; there is no upper bound.
        for (var n = 2; ; n++)
        {
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    // ---- location menu (right-click anywhere) ----------------------------

    /// <summary>A menu with the plain file operations, for the item under the
    /// pointer or for where nothing is (the pane not even focused). Nothing is
    /// marked first: the menu is about that one item or the pane, unless the item
    /// is already among the marks — then the menu is about them.</summary>
    private void ShowLocationMenu(PaneView pane, FrameworkElement anchor, Point point, FileItem? item)
    {
        BuildLocationMenu(pane, item).ShowAt(anchor, point);
    }

    /// <summary>The location menu's rows as text (separators as ---), for the
    /// item of that name or, with no name, for the place where nothing is.</summary>
    internal string DescribeLocationMenu(PaneView pane, string name)
    {
        if (pane.Model is null || pane.ActiveTab is null) return "no pane";
        var item = string.IsNullOrEmpty(name) ? null : pane.Model.ItemsArray.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        // A name that isn't in the list is reported, not treated as empty space.
        if (!string.IsNullOrEmpty(name) && item is null) return "not found";
        return string.Join(" | ", BuildLocationMenu(pane, item).Items.Select(
            i => i is MenuFlyoutItem mi ? mi.Text : "---"));
    }

    private MenuFlyout BuildLocationMenu(PaneView pane, FileItem? item)
    {
        var m = pane.Model!;
        var provider = pane.ActiveTab!.Provider;
        var remote = provider is RemoteProvider;
        var archive = provider is ArchiveProviderBase;
        var location = provider as JsProvider;

        // An item chosen but not already marked becomes the subject; marked
        // ones are what the menu acts on when it is one of them.
        if (item is not null && item.IsParentEntry) item = null;
        // An unmarked item gets the cursor, so commands that act on the cursor act on it.
        if (item is not null && !m.IsMarked(item))
        {
            var index = Array.IndexOf(m.ItemsArray, item);
            if (index >= 0) m.SetCursor(index);
        }
        // A marked item brings all operation targets, without the parent entry; otherwise the item
        // alone.
        var targets = item is not null
            ? m.IsMarked(item) ? m.GetOperationTargets().Where(i => !i.IsParentEntry).ToList() : [item]
            : [];

        var menu = new MenuFlyout();
        if (targets.Count > 0)
        {
            // Viewing a single file and copying come near the top.
            if (targets.Count == 1 && !targets[0].IsDirectory)
                Menu("View", _window.ViewAsync, "F3");
            Menu(archive ? "Extract to other pane…" : "Copy to other pane…", () => CopyOrExtractAsync(copy: true, move: false), "F5");
            if (remote)
            {
                Menu("Move to other pane…", () => CopyOrExtractAsync(copy: true, move: true), "F6");
                if (targets.Count == 1) Menu("Rename…", RenameAsync, "F2");
                Menu("Delete…", () => DeleteAsync(false), "F8");
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            Menu(targets.Count > 1 ? "Copy names" : "Copy name", () => CopyNamesAsync(pane, targets, full: false));
            Menu(targets.Count > 1 ? "Copy paths" : "Copy path", () => CopyNamesAsync(pane, targets, full: true));
        }
        else
        {
            Menu("Refresh", () => RefreshPane(pane), "Ctrl+R");
            if (remote) Menu("New folder…", MakeDirectoryAsync, "F7");
            Menu("Copy path", () => CopyNamesAsync(pane, [], full: true));
        }

        // The provider's own operations, for this provider — the same ones the
        // plugin menu lists — including on the place where nothing is.
        if (location is not null)
        {
            // Only items scoped to the provider, and only when the pane's provider is a
            // JsProvider.
            var ours = _window.PluginsUi.MenuItems(targets)
                .Where(p => p.Item.Scopes.Contains(PluginItemScopes.Provider))
                .ToList();
            if (ours.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var p in ours) Menu(p.Item.Title, () => _window.PluginsUi.RunMenuItemAsync(p));
        }
        return menu;

        // One row: its key shown at the right, its work run when clicked; a failure is logged
        // rather than lost in the click handler.
        void Menu(string label, Func<Task> action, string? key = null)
        {
            var row = new MenuFlyoutItem { Text = label };
            if (key is not null) row.KeyboardAcceleratorTextOverride = key;
            row.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { AppLog.Crash("location menu", ex); }
            };
            menu.Items.Add(row);
        }
    }

    /// <summary>Copy these lines (names or full paths) to the clipboard.</summary>
    private Task CopyText(PaneView pane, IReadOnlyList<string> lines, string what)
    {
        // Lines are joined with CRLF.
        Interop.ShellClipboard.SetText(_hwnd, string.Join("\r\n", lines));
        pane.ShowHint(lines.Count == 1 ? $"Copied {what}" : $"Copied {lines.Count} {what}s", important: true);
        return Task.CompletedTask;
    }
}
