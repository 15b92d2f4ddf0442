/*
 * Manages administrator mode and its elevated helper, file and folder conflict dialogs, and
 * counting totals for transfers. An AdminClient is started on demand by EnsureAdminAsync and kept
 * in _admin. Operations run through it via RunAsAdminAsync or OfferAdminAsync. A timed mode adds a
 * deadline in _adminModeUntil and a one-second timer that updates the bottom-bar countdown, pings
 * the helper each minute and ends the session when time runs out or the helper drops.
 * EndAdminAsync and the helper's Disconnected handler both clear this shared state. The conflict
 * dialogs loop until a final choice is made, using FreeName and AskNewNameAsync to suggest names
 * that aren't taken.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Panes;
using CaptainsDeck.Providers.Admin;
using Microsoft.UI.Dispatching;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Copy, move, delete, rename and new folder. It crosses panes, so it lives in the window; transfers
/// run in the background with cancellation, one shared conflict policy per job, and a single result summary.
/// </summary>
public sealed partial class FileOpsController
{
    private readonly MainWindow _window;
    private readonly DialogHost _dialogs;
    private readonly DispatcherQueue _dq;
    private readonly nint _hwnd;
    private bool _busy;
    private static string s_autoEditor;

    /// <summary>
    /// Fixed menu ids run from 1 to 14 and stay below MenuToolFirst (60), which in turn stays below
    /// MenuPluginFirst (100).
    /// </summary>
    private const int MenuCopyPath = 1, MenuNewTab = 2, MenuOtherPane = 3;
    private const int MenuPaste = 4, MenuGit = 5;
    private const int MenuCopyName = 6, MenuCopyOther = 7, MenuMoveOther = 8;
    private const int MenuExtractHere = 9;
    private const int MenuRefresh = 10;
    private const int MenuCopyAs = 11, MenuMoveAs = 12, MenuDuplicate = 13, MenuNewFolderWith = 14;
    private const int MenuToolFirst = 60;
    private const int MenuPluginFirst = 100;

    private IReadOnlyList<string> _selectionOverride;
    private bool _adminOffer;

    private DispatcherQueueTimer _jobTimer;
    private Job _foreground;
    private int _jobIds;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref NativePoint point);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(nint hwnd, uint shopObjectType, string pszObjectName, string pszPropertyPage);

    // Administrator mode from the bottom bar: one consent dialog and UAC prompt, then the helper
    // stays up for a chosen time (or until ADMIN is clicked again, or 5 minutes of idle, or quit).
    private AdminClient _admin;
    /// <summary>
    /// UTC deadline of the timed administrator mode; null means no timed mode is running. It is
    /// cleared by EndAdminAsync, by the timer on expiry and by the helper's Disconnected handler.
    /// </summary>
    private DateTime? _adminModeUntil;
    private DispatcherQueueTimer _adminModeTimer;
    /// <summary>
    /// Counts the one-second ticks since the mode started, so that every 60th tick sends a
    /// keep-alive ping.
    /// </summary>
    private int _adminModeTicks;

    public bool AdminActive => _admin?.IsConnected == true;
    /// <summary>
    /// Needs both an unexpired deadline and a connected helper, so a helper that dropped early
    /// makes this false even while time is left.
    /// </summary>
    public bool AdminModeActive => _adminModeUntil is { } t && t > DateTime.UtcNow && AdminActive;

    public async Task StartAdminModeAsync()
    {
        // A second call while the mode is active ends it instead of starting it again.
        if (AdminModeActive)
        {
            await EndAdminAsync("Administrator session ended"); return;
        }

        if (!_window.License.Require(ProFeature.AdminMode)) return;
        var pick = await _dialogs.ShowAsync(new DialogSpec(
            "Administrator mode",
            "Copy, move, delete, new folder and rename run with administrator rights, without asking again, until the time is up or you click ADMIN in the bottom bar. Windows asks once now (UAC). Every operation goes into the admin log in ProgramData.\n\nFor how long?")
        {
            Buttons = new[] { "5 minutes", "15 minutes", "30 minutes", "1 hour", "Cancel" },
            DefaultButton = 1, CancelButton = 4
        });
        // Maps the button index to minutes. Cancel (index 4) and any other result give 0 and
        // return without starting the helper.
        var minutes = pick.Button switch { 0 => 5, 1 => 15, 2 => 30, 3 => 60, _ => 0 };
        if (minutes == 0) return;
        // ask: false skips the consent dialog, since the duration dialog above already served as
        // consent. A null result means the helper didn't start, so no deadline is set.
        if (await EnsureAdminAsync(ask: false) is null) return;
        _adminModeUntil = DateTime.UtcNow.AddMinutes(minutes);
        _adminModeTicks = 0;
        // The timer is created once and reused by later sessions; only the deadline and the tick
        // count are reset.
        _adminModeTimer ??= CreateAdminModeTimer();
        _adminModeTimer.Start();
        // Shows the countdown right away instead of waiting for the first tick.
        UpdateAdminMark();
        AppLog.Info($"administrator mode for {minutes} min");
        _window.ActivePane.ShowHint($"Administrator mode for {minutes} minutes", true);
    }

    private DispatcherQueueTimer CreateAdminModeTimer()
    {
        var t = _dq.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(1);
        t.Tick += (_, _) =>
        {
            // If the deadline was cleared elsewhere, for example by EndAdminAsync, the timer stops
            // itself on its next tick.
            if (_adminModeUntil is not { } until) { t.Stop(); return; }
            if (DateTime.UtcNow >= until || !AdminActive)
            {
                // The deadline is cleared before EndAdminAsync runs. The task is discarded because
                // the Tick handler can't await.
                t.Stop(); _adminModeUntil = null; _ = EndAdminAsync("Administrator mode ended");
                return;
            }
            // With a one-second interval, this pings about once a minute. The pattern match guards
            // against _admin having become null.
            if (++_adminModeTicks % 60 == 0 && _admin is { } live) _ = PingQuietly(live);
            UpdateAdminMark();
        };
        return t;
    }

    private static async Task PingQuietly(AdminClient a)
    {
        try { await a.PingAsync(); }
        // Best effort; a failed ping is just one missed keep-alive.
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    private void UpdateAdminMark()
    {
        if (_adminModeUntil is { } until)
        {
            var left = until - DateTime.UtcNow;
            // Example: 14 min 5 s left shows "14:05"; a full hour shows "60:00", since minutes
            // aren't folded into hours. A negative remainder is clamped to "0:00".
            _window.SetAdminMark(true, left < TimeSpan.Zero ? "0:00" : $"{(int)left.TotalMinutes}:{left.Seconds:00}");
        }
        else _window.SetAdminMark(AdminActive);
    }

    private async Task<AdminClient> EnsureAdminAsync(bool ask = true)
    {
        // A helper that is still connected is reused without any dialog.
        if (_admin is { IsConnected: true }) return _admin;
        // A client that lost its connection is disposed before a new helper is started.
        if (_admin is not null) { await _admin.DisposeAsync(); _admin = null; }
        if (ask)
        {
            var consent = await _dialogs.ShowAsync(new DialogSpec(
                "Administrator",
                "Windows will ask whether Captain's Deck may make changes as administrator.\n\nUntil you end it (click ADMIN in the bottom bar) or it's idle for 5 minutes, operations you retry as administrator run without asking again. Each one is written to the admin log in ProgramData.\n\nTip: \"Administrator mode…\" in the command list keeps administrator rights for a set time."){ Buttons = ["Continue", "Cancel"], CancelButton = 1 });
            // Anything but Continue, including the cancel button, returns null before any helper
            // is started.
            if (consent.Button != 0) return null;
        }

        try
        {
            // A missing process path becomes an IOException, so it is reported by the catch below
            // like any other start failure.
            var exe = Environment.ProcessPath ?? throw new IOException("Can't find the program file");
            // A test build that is not installed, runs with CD_AGENT_DIR set and asks for
            // CD_ADMIN_NO_UAC=1 starts the helper without elevation, so no UAC prompt covers its window.
            var noUac = !_window.Updates.IsInstalled
                && Environment.GetEnvironmentVariable("CD_AGENT_DIR") is not null
                && Environment.GetEnvironmentVariable("CD_ADMIN_NO_UAC") == "1";
            if (noUac) _window.ActivePane.ShowHint("Test build: the administrator helper runs without UAC (not elevated)", false);
            // The last argument requests elevation, except in the test setup above.
            _admin = await AdminClient.StartElevatedAsync(exe, CancellationToken.None, !noUac);
        }
        catch (OperationCanceledException)
        {
            // A cancelled start only shows a hint, not an error dialog.
            _window.ActivePane.ShowHint("Administrator request cancelled", false); return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types are reported here; any other exception propagates to the
            // caller.
            await Error("Couldn't start the administrator helper.\n" + e.Message); return null;
        }

        // The client is captured so that the handler below can tell whether it still is the
        // current one.
        var mine = _admin;
        mine.Disconnected += () => UiSafe.SafeEnqueue(_dq, () =>
        {
            // Ignores the disconnect of a client that has since been replaced or ended.
            // EndAdminAsync clears _admin before disposing, so a disconnect raised by that
            // disposal changes nothing here.
            if (!ReferenceEquals(_admin, mine)) return;
            _admin = null;
            _adminModeUntil = null;
            _window.SetAdminMark(false);
            AppLog.Info("admin helper ended");
        });
        _window.SetAdminMark(true);
        AppLog.Info($"admin helper started, pid {mine.ServerProcessId}");
        return mine;
    }

    public async Task EndAdminAsync(string message = "Administrator session ended")
    {
        // The fields are cleared and the timer stopped before the await, so the UI shows the
        // session as over even while disposal is still running.
        var a = _admin;
        _admin = null;
        _adminModeUntil = null;
        _adminModeTimer?.Stop();
        _window.SetAdminMark(false);
        if (a is not null) await a.DisposeAsync();
        _window.ActivePane.ShowHint(message, true);
    }

    private async Task RunAsAdminAsync(string title, string target,
        Func<IOperationRunner, Task<OperationResult>> start, IReadOnlyList<string> sources,
        string verb, IReadOnlyList<string> refreshDirs)
    {
        // This may show the consent dialog and the UAC prompt; null means the user declined or the
        // start failed.
        var a = await EnsureAdminAsync();
        if (a is null) return;
        OperationResult result;
        // The helper client is passed as the runner, and the title and log verb are marked as
        // administrator.
        try { result = await RunAsync(title + " as administrator", target, start, sources, verb + " (admin)", a); }
        catch (IOException e)
        {
            await Error("The administrator helper failed.\n" + e.Message); return;
        }
        // A null result ends here, with no refresh and no summary.
        if (result is null) return;
        foreach (var dir in refreshDirs)
            await RefreshPaneShowing(dir, dir == target ? result.TopLevelTargets.FirstOrDefault() : null);
        await Summarize(result, verb + " (administrator)");
    }

    /// <summary>Walk the administrator log's hash chain and report, without running anything elevated,
    /// and open it if asked.</summary>
    public async Task VerifyAdminLogAsync()
    {
        var path = AdminAudit.DefaultPath;
        if (!File.Exists(path))
        {
            await _dialogs.ShowAsync(new DialogSpec("Administrator log", "Nothing has been done as administrator yet (no log).") { Buttons = ["OK"] });
            return;
        }

        int bad, lines, tamper;
        try
        {
            // Verify runs on the thread pool and returns the first line that breaks the chain, or
            // 0 when the whole log is intact.
            bad = await Task.Run(() => AdminAudit.Verify(path));
            var all = await File.ReadAllLinesAsync(path);
            // Empty lines are not counted as entries; TAMPER notes are found by their
            // tab-delimited marker.
            lines = all.Count(l => l.Length > 0);
            tamper = all.Count(l => l.Contains("\tTAMPER\t", StringComparison.Ordinal));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Error(e.Message); return;
        }

        var detail = bad == 0
            ? $"The log is intact: {lines} entries, each chained to the one before."
            : $"Line {bad} doesn't match the chain: the log was edited or damaged from there on.";
        if (tamper > 0) detail += $"\n{tamper} TAMPER note(s): the helper found the log cut or rewritten between its writes.";
        var pick = await _dialogs.ShowAsync(new DialogSpec("Administrator log", detail + "\n\n" + path)
        {
            Buttons = ["Show it", "Close"], CancelButton = 1, Danger = bad != 0 || tamper > 0
        });
        if (pick.Button == 0)
        {
            var pane = _window.ActivePane.ActiveTab;
            // Opens the log's folder in the active tab with the log file selected.
            if (pane is not null) await pane.NavigateAsync(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        }
    }

    /// <summary>Copy one item into <paramref name="target"/> as administrator.</summary>
    public Task AgentAdminCopyAsync(string source, string target) =>
        RunAsAdminAsync("Copying", target,
            r => r.CopyAsync([source], target, Cts.Token), [source], "Copy", [target]);

    /// <summary>Offer to run an operation that failed for access as administrator.</summary>
    private async Task<string> OfferAdminAsync(string message, Func<AdminClient, Task<string>> action)
    {
        // Without the AllowAdmin setting or a Pro license, the access error is shown as a plain
        // error with no offer, and the method returns null.
        if (!_window.Settings.Current.AllowAdmin || !_window.License.IsPro) { await Error(message); return null; }
        var pick = await _dialogs.ShowAsync(new DialogSpec("Access denied", message + "\n\nDo it as administrator?")
        {
            Buttons = ["As administrator", "Cancel"], CancelButton = 1
        });
        if (pick.Button != 0) return null;
        var a = await EnsureAdminAsync();
        if (a is null) return null;
        try
        {
            // The action's result is returned as is; an IOException from the helper is shown and
            // turns into null.
            return await action(a);
        }
        catch (IOException e)
        {
            await Error(e.Message);
            return null;
        }
    }

    /// <summary>
    /// Bit 256 &gt;&gt; i tests permission bits 8 down to 0, and i % 3 picks r, w or x. Example:
    /// 493 (octal 755) gives "rwxr-xr-x".
    /// </summary>
    private static string Symbolic(int m) =>
        string.Concat(Enumerable.Range(0, 9).Select(i => (m & (256 >> i)) != 0 ? "rwx"[i % 3] : '-'));

    /// <summary>
    /// Any date within a day of DateTime.MinValue is treated as unset and shown as "date unknown".
    /// </summary>
    private static string When(DateTime utc) =>
        utc <= DateTime.MinValue.AddDays(1)
            ? "date unknown"
            : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 1 gives "1 byte", 900 gives "900 bytes", and 1536 gives the formatted size followed
    /// by "(1,536 bytes)".
    /// </summary>
    internal static string SizeWithBytes(long bytes) =>
        bytes == 1 ? "1 byte"
        : bytes >= 1024 ? $"{Formatting.FormatSize(bytes)} ({bytes:#,0} bytes)"
        : $"{bytes:#,0} bytes";

    /// <summary>The first "name (2)", "name (3)", … that isn't taken, keeping a file's extension.</summary>
    internal static string FreeName(string name, bool isFolder, Func<string, bool> taken)
    {
        // A folder name is never split, so the folder "v1.2" becomes "v1.2 (2)", while the file
        // "report.txt" becomes "report (2).txt".
        var ext = isFolder ? "" : Path.GetExtension(name);
        var stem = isFolder ? name : Path.GetFileNameWithoutExtension(name);
        // There is no upper bound; the loop ends only when taken returns false for a candidate.
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){ext}";
            if (!taken(candidate)) return candidate;
        }
    }

    internal static (string Message, string[][] Table, string After) ConflictText(string name, string where,
        long srcSize, DateTime srcUtc, long dstSize, DateTime dstUtc)
    {
        // Newer and same-file hints need both dates; an unknown date on either side turns off
        // both.
        var knownDates = srcUtc > DateTime.MinValue.AddDays(1) && dstUtc > DateTime.MinValue.AddDays(1);

        string Tags(long size, DateTime t, long otherSize, DateTime other)
        {
            var tags = new List<string>();
            // Differences of 2 seconds or less don't count as newer.
            if (knownDates && Math.Abs((t - other).TotalSeconds) > 2 && t > other) tags.Add("newer");
            if (size > otherSize) tags.Add("larger");
            return string.Join(", ", tags);
        }

        string[][] table =
        [
            ["Incoming", SizeWithBytes(srcSize), When(srcUtc), Tags(srcSize, srcUtc, dstSize, dstUtc)],
            ["Already there", SizeWithBytes(dstSize), When(dstUtc), Tags(dstSize, dstUtc, srcSize, srcUtc)]
        ];
        // The hint appears only for equal sizes with known dates at most 2 seconds apart.
        var after = srcSize == dstSize && knownDates && Math.Abs((srcUtc - dstUtc).TotalSeconds) <= 2
            ? "Same size and date: most likely the same file."
            : null;
        return ($"'{name}' is already in {where}.", table, after);
    }

    internal async Task<ConflictDecision> AskFileConflictAsync(string name, string where, long srcSize, DateTime srcUtc,
        long dstSize, DateTime dstUtc, Func<string, bool> taken, bool localTarget = true)
    {
        // The loop lets Back in the rename dialog return here instead of cancelling.
        while (true)
        {
            var (message, table, after) = ConflictText(name, where, srcSize, srcUtc, dstSize, dstUtc);
            var r = await _dialogs.ShowAsync(new DialogSpec("File exists", message)
            {
                Table = table, After = after,
                Buttons = ["Overwrite", "Newer only", "Skip", "Keep both", "Rename…", "Cancel"],
                DefaultButton = 2, CancelButton = 5, CheckBox = "Apply to all conflicts", Width = 780
            });
            switch (r.Button)
            {
                case 0: return new ConflictDecision(ConflictChoice.Overwrite, r.Checked, null);
                case 1: return new ConflictDecision(ConflictChoice.OverwriteIfNewer, r.Checked, null);
                case 2: return new ConflictDecision(ConflictChoice.Skip, r.Checked, null);
                case 3: return new ConflictDecision(ConflictChoice.KeepBoth, r.Checked, null);
                case 4:
                    var newName = await AskNewNameAsync(name, false, taken, localTarget);
                    if (newName is not null) return new ConflictDecision(ConflictChoice.Rename, r.Checked, newName);
                    // A null name means Back was chosen, so the conflict dialog is shown again.
                    break;
                default:
                    // Cancel ignores the checkbox and always returns Checked as false.
                    return new ConflictDecision(ConflictChoice.Cancel, false, null);
            }
        }
    }

    internal async Task<FolderDecision> AskFolderConflictAsync(string name, string where, Func<string, bool> taken,
        string detail = null, bool localTarget = true)
    {
        while (true)
        {
            var r = await _dialogs.ShowAsync(new DialogSpec("Folder exists",
                $"A folder named '{name}' is already in {where}.{(detail != null ? "\n  " + detail : "")}\n\n"
                + "Merge adds the incoming items and asks about files that exist in both. Merge and replace replaces those files without asking. Neither removes anything that is already there.")
            {
                Buttons = ["Merge", "Merge and replace", "Skip", "Keep both", "Rename…", "Cancel"],
                CancelButton = 5, CheckBox = "Apply to all folders", Width = 820
            });
            switch (r.Button)
            {
                case 0: return new FolderDecision(FolderChoice.Merge, r.Checked, null);
                case 1: return new FolderDecision(FolderChoice.MergeReplace, r.Checked, null);
                case 2: return new FolderDecision(FolderChoice.Skip, r.Checked, null);
                case 3: return new FolderDecision(FolderChoice.KeepBoth, r.Checked, null);
                case 4:
                    var newName = await AskNewNameAsync(name, true, taken, localTarget);
                    if (newName is not null) return new FolderDecision(FolderChoice.Rename, r.Checked, newName);
                    // As with files, a null name from Back shows this folder dialog again.
                    break;
                default:
                    return new FolderDecision(FolderChoice.Cancel, false, null);
            }
        }
    }

    private async Task<string> AskNewNameAsync(string name, bool isFolder, Func<string, bool> taken, bool localTarget)
    {
        // The first suggestion is the first free "name (n)" from FreeName.
        var suggestion = FreeName(name, isFolder, taken);
        string problem = null;
        while (true)
        {
            var ext = Path.GetExtension(suggestion);
            // For files, only the stem is preselected so that typing keeps the extension. Example:
            // "a (2).txt" selects 5 characters.
            var selectLength = isFolder || ext.Length == 0 ? suggestion.Length : suggestion.Length - ext.Length;
            var r = await _dialogs.ShowAsync(new DialogSpec("Rename",
                (problem != null ? problem + "\n" : "") + $"Name for the incoming {(isFolder ? "folder" : "file")} ('{name}' stays as it is):")
            {
                Input = suggestion, InputSelectLength = selectLength,
                Buttons = ["Use this name", "Back"], CancelButton = 1
            });
            if (r.Button != 0) return null;
            var typed = (r.Input ?? "").Trim();
            // Rejects empty input, "." and "..", and any character from the local or the remote
            // set, depending on where the item goes.
            if (typed.Length == 0 || typed is "." or ".." || typed.IndexOfAny(localTarget ? s_badLocal : s_badRemote) >= 0)
            {
                problem = "That isn't a usable name.";
                // On empty input the previous suggestion is shown again; otherwise the rejected
                // text is shown so it can be corrected.
                suggestion = typed.Length == 0 ? suggestion : typed;
            }
            else if (taken(typed))
            {
                problem = "'" + typed + "' is taken too.";
                suggestion = typed;
            }
            else return typed;
        }
    }

    /// <summary>Count the sources for at most <paramref name="budget"/>.</summary>
    internal static async Task<Totals> CountAsync(IReadOnlyList<string> sources, TimeSpan budget)
    {
        // The token cancels itself after the budget runs out. The using block disposes it only
        // after the inner count has finished.
        using var cts = new CancellationTokenSource(budget);
        return await CountAsync(sources, cts.Token, null);
    }

    /// <summary>When the first count ran out of time, a line that keeps counting and updates itself.</summary>
    internal static Func<Action<string>, CancellationToken, Task> LiveTotals(IReadOnlyList<string> sources, Totals first)
    {
        // Returns null when the first count already finished, so no live line is needed.
        if (first.Complete) return null;
        return async (show, ct) =>
        {
            show("  " + TotalsText(sources, first));
            var totals = await CountAsync(sources, ct, t => show("  " + TotalsText(sources, t)));
            // After cancellation no final line is shown, so a partial total isn't reported as
            // done.
            if (ct.IsCancellationRequested) return;
            var text = Formatting.FormatSize(totals.Bytes) + " in " + (totals.Files == 1 ? "1 file" : $"{totals.Files:#,0} files");
            // An incomplete count is shown as a lower bound, since some folders couldn't be read.
            show(totals.Complete ? "  Total: " + text : "  At least " + text + " (some folders couldn't be read)");
        };
    }
}
