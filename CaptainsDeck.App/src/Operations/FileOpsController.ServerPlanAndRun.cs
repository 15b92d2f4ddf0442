using System.Diagnostics;
using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Providers.Admin;
using CaptainsDeck.Providers.Remote;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace CaptainsDeck.App.Operations;

public sealed partial class FileOpsController
{
    /// <summary>
    /// Works out how a copy or move should treat names that already exist on the server.
    /// Only the names in the selection are checked, and the server folder is listed only when
    /// one of them clashes, so the questions can show the remote size and date. Files and
    /// folders are asked about separately; an answer for all holds for the rest of the batch.
    /// Returns null if the existing names are unknown or the batch is cancelled.
    /// </summary>
    private async Task<ServerTargets?> PlanServerTransfersAsync(IRemoteSession session,
        string remoteInner, List<FileItem> items, string serverTitle)
    {
        var remote = serverTitle + " (" + remoteInner + ")";
        var plan = new ServerTargets();
        var there = await ExistingOnServerAsync(session, remoteInner, items);
        if (there is null) return null;
        var clashes = items.Where(i => there.Contains(i.Name)).ToList();
        // Ordinal, so names differing only in case count as different; TryAdd keeps the first
        // entry when the listing repeats a name.
        var listing = new Dictionary<string, RemoteEntry>(StringComparer.Ordinal);
        if (clashes.Count > 0)
        {
            try
            {
                foreach (var e in await Task.Run(() => session.ListAsync(remoteInner)))
                    listing.TryAdd(e.Name, e);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException
                or UnauthorizedAccessException or TimeoutException
                or Renci.SshNet.Common.SshException or FluentFTP.Exceptions.FtpException
                or System.Net.Http.HttpRequestException)
            {
                // Without the listing the questions lack the remote size and date, but the
                // clashing names are still known.
                AppLog.Info("conflict check listing: " + ex.Message);
            }
        }
        // Every known server name, not only the clashing ones, so a generated or typed new name
        // never lands on something already there. If the listing failed, only the clashing names
        // are known.
        var names = new HashSet<string>(listing.Keys, StringComparer.Ordinal);
        foreach (var n in there) names.Add(n);

        ConflictDecision? once = null;
        FolderDecision? folderOnce = null;
        foreach (var item in items)
        {
            if (!there.Contains(item.Name)) { plan.Items.Add(item); continue; }
            listing.TryGetValue(item.Name, out var r);
            // With no listing entry the remote kind is unknown and is taken to match the local
            // item, so no kind clash is reported.
            bool remoteDir = r?.IsDirectory ?? item.IsDirectory;
            // A file can't replace a folder or the reverse; the item is reported and left out of
            // the plan.
            if (remoteDir != item.IsDirectory)
            {
                await Error($"'{item.Name}' can't go to {remote}: a {(remoteDir ? "folder" : "file")} of that name is in the way.");
                continue;
            }
            if (item.IsDirectory)
            {
                FolderDecision folderDecision;
                bool decided = false;
                if (folderOnce is { } previousFolder) folderDecision = previousFolder;
                else if (FolderPolicyDecision() is { } folderRule) folderDecision = folderRule;
                else
                {
                    folderDecision = await AskFolderConflictAsync(item.Name, remote, n => names.Contains(n));
                    decided = true;
                    // A typed name fits only one item, so a Rename applied to all becomes
                    // KeepBoth, and each later clash gets its own generated name.
                    if (folderDecision.ApplyToAll)
                        folderOnce = folderDecision.Choice == FolderChoice.Rename
                            ? folderDecision with { Choice = FolderChoice.KeepBoth, NewName = null }
                            : folderDecision;
                }
                switch (folderDecision.Choice)
                {
                    case FolderChoice.Cancel: return null;
                    // Counted as skipped by rule only when the answer came from an earlier
                    // apply-to-all or a policy, not from a question asked for this item.
                    case FolderChoice.Skip: if (!decided) plan.SkippedByRule++; continue;
                    case FolderChoice.MergeReplace: plan.Replace.Add(item); break;
                    // Merge goes into the existing folder under the same name, so it needs neither
                    // a replace nor a new name.
                    case FolderChoice.Merge: break;
                    case FolderChoice.KeepBoth:
                        plan.Names[item] = FreeName(item.Name, true, n => names.Contains(n)); break;
                    case FolderChoice.Rename:
                        // The typed name is used only if it is non-empty and free; otherwise a
                        // free name is generated.
                        plan.Names[item] = folderDecision.NewName is { Length: > 0 } nm && !names.Contains(nm)
                            ? nm : FreeName(item.Name, true, n => names.Contains(n));
                        break;
                }
                plan.Items.Add(item);
                continue;
            }
            ConflictDecision fileDecision;
            bool fileAsked = false;
            if (once is { } previousFile) fileDecision = previousFile;
            else if (FilePolicyDecision() is { } fileRule) fileDecision = fileRule;
            else
            {
                // Without a listing entry the remote size is shown as 0 and the date as
                // DateTime.MinValue.
                fileDecision = await AskFileConflictAsync(item.Name, remote, item.Size, item.ModifiedUtc,
                    r?.Size ?? 0, r?.ModifiedUtc ?? DateTime.MinValue, n => names.Contains(n));
                fileAsked = true;
                if (fileDecision.ApplyToAll)
                    once = fileDecision.Choice == ConflictChoice.Rename
                        ? fileDecision with { Choice = ConflictChoice.KeepBoth, NewName = null }
                        : fileDecision;
            }
            switch (fileDecision.Choice)
            {
                case ConflictChoice.Overwrite: plan.Replace.Add(item); break;
                case ConflictChoice.Skip:
                    if (!fileAsked) plan.SkippedByRule++;
                    continue;
                case ConflictChoice.OverwriteIfNewer:
                    // Skips when the local copy is no newer than the server's. With no listing
                    // entry the remote date is unknown, so the file is replaced.
                    if (r is not null && item.ModifiedUtc <= r.ModifiedUtc) { if (!fileAsked) plan.SkippedByRule++; continue; }
                    plan.Replace.Add(item);
                    break;
                case ConflictChoice.KeepBoth:
                    plan.Names[item] = FreeName(item.Name, false, n => names.Contains(n)); break;
                case ConflictChoice.Rename:
                    plan.Names[item] = fileDecision.NewName is { Length: > 0 } nm && !names.Contains(nm)
                        ? nm : FreeName(item.Name, false, n => names.Contains(n));
                    break;
                case ConflictChoice.Cancel:
                    return null;
            }
            plan.Items.Add(item);
        }
        // Only the file answer for all is handed on; the folder answer ends with this planning.
        plan.Ask = ServerConflictAsker(serverTitle, once);
        return plan;
    }

    // Runs a file operation as a job with a progress box. The runner decides how the job is
    // carried out: the normal engine, or the admin client when admin mode is on. What differs
    // between a copy, a move, a delete, an extraction and a download (the operation, where to
    // and what to call it) comes in the delegate and the log kind.
    private async Task<OperationResult?> RunAsync(string title, string? target,
        Func<IOperationRunner, Task<OperationResult>> start,
        IReadOnlyList<string>? sources = null,
        string? logKind = null, IOperationRunner? runner = null, Flow? flow = null)
    {
        // The admin offer is one-shot: it is cleared on every call, so it applies only to this
        // operation, and only when no runner was given.
        bool adminOffer = _adminOffer && runner is null && _window.Settings.Current.AllowAdmin
            && _window.License.IsPro;
        _adminOffer = false;
        if (runner is null && AdminModeActive) // admin mode runs everything elevated
        {
            runner = _admin;
            title += " as administrator";
            if (logKind is not null) logKind += " (admin)";
            // Already elevated, so elevation isn't offered.
            adminOffer = false;
        }
        var job = new Job { Id = ++_jobIds, Title = title, Target = target, OffersAdmin = adminOffer,
            Background = flow?.Background ?? false,
            Label = sources is { Count: > 0 } ? title + " " + OperationLog.Describe(sources) : title };
        if (!await EnterAsync(job, slot: true, admin: runner is AdminClient)) return null;
        try
        {
            var engine = runner ?? new FileOperationEngine(_fs, new UiPrompt(this, job),
                TransferOptions());
            // The admin client is shared, so its prompt is pointed at this job each time.
            if (runner is AdminClient admin) admin.Prompt = new UiPrompt(this, job);
            var clock = Stopwatch.StartNew();
            double pausedAtStart = TransferControl.PausedSeconds;
            // The engine's snapshot drives both the box and the Activity line; paused time
            // doesn't count as time taken.
            job.UpdateBox = bx => UpdateProgress(bx, engine.Snapshot, target, Active(clock, pausedAtStart));
            job.Status = () => (engine.Snapshot.Fraction, Label(engine.Snapshot, Active(clock, pausedAtStart)));
            Place(job);
            Cts = job.Cts;
            var task = start(engine);
            if (!job.Background)
            {
                // The box appears only if the job is still running after 250 ms, so short jobs
                // don't flash one. Background is checked again because it can change while
                // waiting.
                await Task.WhenAny(task, Task.Delay(250));
                if (!task.IsCompleted && !job.Background && job.Box is null) ShowBox(job);
            }
            var r = await task;
            AppLog.Info($"{title}: files={r.FilesDone} bytes={r.BytesDone} skipped={r.Skipped} (by rule {r.SkippedByRule}) retries={r.Retries} errors={r.Errors.Count} cancelled={r.Cancelled}");
            if (sources is not null)
            {
                string what = logKind ?? title switch { "Copying" => "Copy", "Moving" => "Move",
                    "Deleting" => "Delete", _ => title },
                    done = what switch { "Copy" => "Copied", "Move" => "Moved", "Delete" => "Deleted",
                    "Extract" => "Extracted", "Download" => "Downloaded",
                    "Duplicate" => "Duplicated", _ => what };
                OperationLog.Record(what, done + " " + OperationLog.Describe(sources)
                    + (target is null ? "" : " → " + target)
                    + (r.Skipped > 0 ? $" ({r.Skipped} skipped)" : ""),
                    sources, target, r.FilesDone, r.BytesDone, r.Errors.Count, r.Cancelled);
            }
            if (job.AdminChosen) _adminResults.Add(r);
            // A background job has no box, so its end is reported as a hint on the active pane.
            if (job.Background)
                _window.ActivePane.ShowHint($"{job.Title}"
                    + (r.Cancelled ? " cancelled" : " finished"), important: true);
            return r;
        }
        finally
        {
            // Copied back even on failure, so the caller learns whether the job was moved to the
            // background.
            if (flow is not null) flow.Background = job.Background;
            EndJob(job);
        }
    }
}
