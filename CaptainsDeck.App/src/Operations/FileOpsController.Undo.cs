using CaptainsDeck.App.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using CaptainsDeck.Core.Compare;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Rename;
using CaptainsDeck.Providers.Local;
using CaptainsDeck.Providers.Remote;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using Velopack;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

using WinRT.Interop;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// One application-wide controller: the file operations are the same for every pane.
/// Completed operations are recorded so the last one can be undone.
/// </summary>
public sealed partial class FileOpsController
{
    //  Shorten an error to its first line, at most 200 characters.
    private static string Short(string error)
    {
        // Whitespace-only input becomes empty here and returns "failed".
        string t = error.Trim();
        // After Trim the text can't start with a newline, so nl is either -1 or past the first
        // character.
        int nl = t.IndexOf('\n');
        if (nl > 0) t = t[..nl];
        // A 250-character line gives its first 200 characters plus "…", 201 in all.
        return t.Length == 0 ? "failed" : t.Length > 200 ? t[..200] + "…" : t;
    }

    // ---------------------------------------------------------- jobs & boxes ----
    /// <summary>Menu text for the undo command.</summary>
    public string UndoLabel { get => Undo.Last is { } u ? "Undo " + u.Label : "Undo"; }

    /// <summary>
    /// "#,0" groups thousands by the current culture, so 1234 gives "1,234 items" in English. A
    /// count of 1 uses the caller's wording.
    /// </summary>
    private static string Items(int n, string one) => n == 1 ? one : $"{n:#,0} items";
    /// <summary>Remember a transfer's steps so undo knows the exact destination of each.
    /// Only top-level entries are recorded; the rest are counted as not undoable.</summary>
    private void RememberTransfer(string verb, bool move, OperationResult r, IEnumerable<UndoStep>? first = null)
    {
        // Only top-level entries get a step; nested ones travel with their parent.
        List<(string Source, string Dest, bool TopLevel)> topMoved = r.TopLevel.Where(t => t.TopLevel).ToList();
        List<UndoStep> steps = (first ?? []).Concat(topMoved.Select(t =>
            new UndoStep(move ? UndoKind.Move : UndoKind.Copy, t.Source, t.Dest))).ToList();
        // A supplied first list is pushed even when no top-level entry moved.
        if (topMoved.Count == 0 && first == null) return;
        // One entry "C:\a\b\" trims to "b" and shows as 'b'; three entries show as "3 items".
        string what = topMoved.Count == 1 ? $"'{Path.GetFileName(topMoved[0].Dest.TrimEnd('\\'))}'" : Items(topMoved.Count, "1 item");
        // Every entry that is not top-level is counted here instead of getting a step.
        Undo.Push(new UndoEntry($"{verb} {what}", steps) { NotUndoable = r.TopLevel.Count - topMoved.Count });
    }
    //  Remember a rename so undo can put the old name back.
    private void RememberRename(string from, string to) => Undo.Push(new UndoEntry("Rename '" + Path.GetFileName(to) + "'",
        [new(UndoKind.Move, from, to)]));

    //  Remember a new folder so undo can remove it again.
    private void RememberNewFolder(string made) => Undo.Push(new UndoEntry("New folder '" + Path.GetFileName(made.TrimEnd('\\')) + "'",
        [new UndoStep(UndoKind.NewFolder, "", made)]));
    //  Remember the deleted sources that are really gone, so undo can restore them
    //  from the Recycle Bin.
    private void RememberRecycled(IReadOnlyList<string> sources)
    {
        // Only sources that no longer exist are recorded, so items that were skipped or failed are
        // never restored over.
        List<string> gone = sources.Where(s => !File.Exists(s) && !Directory.Exists(s)).ToList();
        // Nothing is pushed when nothing was removed, which leaves the previous undo entry in
        // place.
        if (gone.Count == 0) return;
        Undo.Push(new UndoEntry("Delete " + (gone.Count == 1
            ? $"'{Path.GetFileName(gone[0].TrimEnd('\\'))}'" : Items(gone.Count, "1 item")),
            gone.Select(s => new UndoStep(UndoKind.Delete, s, null)).ToList()));
    }
    /// <summary>UNDO RECYCLING: RESTORE THE ENTRY THE RECYCLE BIN ITSELF RECORDED FOR THIS PATH.</summary>
    private static string? PutBack(string path)
    {
        // When the same path was deleted more than once, the newest deletion wins. The match
        // ignores case, as Windows paths do.
        RecycledItem? item = RecycleBinStore.List(RecycleBinStore.UserFolders())
            .Where(i => string.Equals(i.OriginalPath, path, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.DeletedUtc).FirstOrDefault();
        // A reason fragment, not a sentence; the caller puts the path in front of it.
        if (item == null) return "isn't in the Recycle Bin any more";
        RecycleBinStore.Restore(item);
        return null;
    }

    // ----------------------------------------------- actions (keys + menus) ----
    /// <summary>Undo the last recorded operation.</summary>
    public async Task UndoAsync()
    {
        if (Undo.Last is not { } u) { Toast("Nothing to undo"); return; }
        // Taken before undoing, because the toasts below report on this step after the entry has
        // been undone.
        UndoStep last = u.Steps[^1];
        // Each step's attempt goes through the error prompt, so Retry re-runs it. No job token
        // applies, so an undo can't be cancelled midway.
        string? err = await Undo.UndoAsync((step, ex) => AskOperationErrorAsync(
            $"undoing '{Path.GetFileName(Where(step).TrimEnd('\\'))}': {ex.Message}", CancellationToken.None,
            operation: _ => step.Kind switch
            {
                // Path is where the item was before, NewPath where the operation put it: undo goes
                // from NewPath back to Path.
                UndoKind.Move => FileOperations.MoveAsync([(step.NewPath!, step.Path)], CancellationToken.None),
                UndoKind.NewFolder => Task.Run<string?>(() =>
                {
                    // A failure is reported as the folder not being empty, since whatever was
                    // put in it later is not part of this undo.
                    return RecycleQuietly(step.NewPath!) ? null
                        : "it is not empty -- what else is in it was created since and is not undone";
                }),
                // A copy or a link: gone already counts as done; otherwise it goes to the Recycle Bin.
                UndoKind.Copy => Task.Run<string?>(() => !FileOperations.ExistsAt(step.NewPath!) || RecycleQuietly(step.NewPath!)
                    ? null : "is still where it was put"),
                // Deleted items come back through the Recycle Bin below, never through a step.
                _ => Task.FromResult<string?>("restore it in the Recycle Bin's Undelete view (it is tagged, so it is found)")
            }));
        // The verb states what happens NOW even when it failed.
        if (err == null)
        {
            if (last.Kind == UndoKind.NewFolder) Toast("Removed '" + Path.GetFileName(Where(last).TrimEnd('\\')) + "'");
            else if (last.Kind == UndoKind.Delete) { 
                // The Recycle Bin restore runs only once the recorded steps succeeded, for every
                // item the delete removed. On failure err holds the reason, which the toast shows
                // after the path.
                foreach (var step in u.Steps.Where(s => s.Kind == UndoKind.Delete))
                    if (PutBack(step.Path) is { } why) { err ??= step.Path + " " + why; }
                Toast(err ?? "Restored '" + Path.GetFileName(last.Path.TrimEnd('\\')) + "'" + (u.Steps.Count > 1 ? $" and {u.Steps.Count - 1:#,0} more" : ""));
            }
            else { 
                Toast($"Undid '{Path.GetFileName(Where(last).TrimEnd('\\'))}'"); 
            }
        }else Toast("error Undo: " + Where(last) +" "+ err);
        // What came back shows in both panes.
        await RefreshPane(_window.ActivePane);
        await RefreshPane(_window.InactivePane);
    }

    /// <summary>Sends one item to the Recycle Bin; false (and a log line) when Windows wouldn't.</summary>
    private bool RecycleQuietly(string path)
    {
        try { _fs.Recycle([path]); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            CaptainsDeck.App.Diagnostics.AppLog.Info($"undo: recycling {path} failed: {e.Message}");
            return false;
        }
    }

    /// <summary>The path a step is about: where the operation put a copy or a new folder, else the item's own place.</summary>
    private static string Where(UndoStep s) => s.Kind is UndoKind.Copy or UndoKind.NewFolder ? s.NewPath ?? "" : s.Path;
    /// <summary>
    /// These are the characters Windows forbids in a file name.
    /// </summary>
    private static readonly char[] s_badLocal = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    /// <summary>
    /// The remote set holds only the path separator.
    /// </summary>
    private static readonly char[] s_badRemote = ['/'];
    private static readonly HashSet<string> s_itemVerbs = ["rename", "delete", "copy", "cut", "open", "paste"];
    private static readonly HashSet<string> s_backgroundVerbs = ["paste"];
    private static readonly string[] s_packLevels = ["Store", "Fast", "Normal", "Best"];

    /// <summary>Counted files, folders and bytes.</summary>
    internal readonly record struct Totals(long Files, long Folders, long Bytes, bool Complete);

    //  Answers an operation's prompts with dialogs on the UI thread, one at a time.
    private sealed class UiPrompt(FileOpsController owner, Job job) : IOperationPrompt
    {
        //  Block the job until the dialog answers.
        private Task<T> Ask<T>(Func<Task<T>> question) => owner.OnUi(async () =>
        {
            // One gate for the whole controller, so prompts from parallel jobs queue instead of
            // overlapping. The release sits in finally so a failing dialog cannot block every
            // later prompt.
            await owner._promptGate.WaitAsync();
            try { return await question(); }
            finally { owner._promptGate.Release(); }
        });

        /// <summary>Resolve an existing-target conflict by asking once.</summary>
        /// <param name="c">Conflict detected during the two-pass transfer.</param>
        /// <param name="ct">Cancellation token that stops the operation.</param>
        /// <returns>The asynchronous result.</returns>
        public Task<ConflictDecision> ResolveConflictAsync(ConflictInfo c, CancellationToken ct) => Ask(() =>
        {
            // A root path has no parent and yields "". The predicate treats a name as taken when
            // either a file or a folder has it in that folder.
            string dir = Path.GetDirectoryName(c.TargetPath) ?? "";
            (long srcSize, DateTime srcUtc) = Fresh(c.SourcePath, c.SourceSize, c.SourceModifiedUtc);
            (long dstSize, DateTime dstUtc) = Fresh(c.TargetPath, c.TargetSize, c.TargetModifiedUtc);
            return owner.AskFileConflictAsync(Path.GetFileName(c.TargetPath), dir, srcSize, srcUtc, dstSize, dstUtc,
                //  Evaluate the item predicate.
                n => File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n)), localTarget: true);
        });

        //  The file's current size and time, or the reported ones when it can't be read.
        private static (long Bytes, DateTime Utc) Fresh(string path, long size, DateTime utc)
        {
            // The reported size and time may be stale by the time the dialog opens, so the file is
            // read again. A missing or unreadable file falls back to the reported values.
            try { var fi = new FileInfo(path); return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : (size, utc); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return (size, utc); }
        }
        /// <summary>Resolve a same-name directory conflict.</summary>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="targetPath">Target path.</param>
        /// <param name="ct">Cancellation token that stops the operation.</param>
        /// <returns>The asynchronous result.</returns>
        public Task<FolderDecision> ResolveFolderConflictAsync(string sourcePath, string targetPath, CancellationToken ct) => Ask(() =>
        {
            string dir = Path.GetDirectoryName(targetPath) ?? "";
            return owner.AskFolderConflictAsync(Path.GetFileName(targetPath), dir,
                //  Evaluate the item predicate.
                n => File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n)), localTarget: true);
        });

        /// <summary>Report an error with Retry, Skip, Skip all, and Cancel.</summary>
        /// <param name="path">Normalized filesystem path.</param>
        /// <param name="error">Exception reported by the operation.</param>
        /// <param name="ct">Cancellation token that stops the operation.</param>
        /// <returns>The asynchronous result.</returns>
        public Task<ErrorDecision> ResolveErrorAsync(string path, Exception error, CancellationToken ct) => Ask(async () =>
        {
            // Offered only when the job allows it and Windows denied access.
            bool adminOffered = job.OffersAdmin
                && (error is UnauthorizedAccessException || error.HResult == unchecked((int)0x80070005));
            // Ask whether admin retry is available.
            DialogResult r = await owner._dialogs.ShowAsync(new DialogSpec("Error",
                error.Message + "\n  " + path + (adminOffered
                    ? "\n\nWindows denied access. \"As administrator\" stops here and runs the operation again with administrator rights." : ""))
            {
                Buttons = adminOffered
                    ? ["As administrator", "Retry", "Skip", "Cancel"] : ["Retry", "Skip", "Cancel"],
                DefaultButton = adminOffered ? 1 : 0,
                CancelButton = 2 + (adminOffered ? 1 : 0), CheckBox = "Skip all errors (Space)", Danger = true
            });
            // Choosing administrator stops this run so it can run again elevated.
            if (adminOffered && r.Button == 0)
            {
                // The flag is what tells this Cancel apart from the user's own Cancel, so the
                // caller can run the job again elevated.
                job.AdminChosen = true;
                return new ErrorDecision(ErrorChoice.Cancel);
            }
            // Buttons shift by one when the administrator choice is shown, so Retry is always 0,
            // Skip 1 and Cancel 2. Any other index, such as a dismissed dialog, counts as Cancel.
            // Only Skip carries the "Skip all errors" box.
            return (r.Button - (adminOffered ? 1 : 0)) switch
            {
                0 => new ErrorDecision(ErrorChoice.Retry, false),
                1 => new ErrorDecision(ErrorChoice.Skip, r.Checked),
                _ => new ErrorDecision(ErrorChoice.Cancel, false),
            };
        });
    }
    /// <summary>
    /// Adapt a callback to a progress reporter.
    /// </summary>
    private sealed class InlineProgress(Action<long> report) : IProgress<long>
    {
        /// <summary>Report copied or moved bytes and changed totals.</summary>
        /// <param name="value">Value.</param>
        public void Report(long value) => report(value);
    }

    /// <summary>One running operation and its progress box.</summary>
    private sealed class Job
    {
        /// <summary>
        /// `Id`
        /// </summary>
        public required int Id;
        /// <summary>
        /// `Title`
        /// </summary>
        public required string Title;
        /// <summary>
        /// `Label`
        /// </summary>
        public string Label = "";
        /// <summary>
        /// `Target`
        /// </summary>
        public string? Target;
        /// <summary>
        /// `CanBackground`
        /// </summary>
        public bool CanBackground = true;
        /// <summary>
        /// `Queued`
        /// </summary>
        public bool Queued;
        /// <summary>
        /// `Background`
        /// </summary>
        public bool Background;
        /// <summary>
        /// `HoldsSlot`
        /// </summary>
        public bool HoldsSlot;
        /// <summary>
        /// `HoldsAdmin`
        /// </summary>
        public bool HoldsAdmin;
        /// <summary>
        /// Each job owns its own source, so cancelling one job leaves the others running.
        /// </summary>
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// `Box`
        /// </summary>
        public DialogHost.ProgressBox? Box;
        /// <summary>
        /// `UpdateBox`
        /// </summary>
        public Action<DialogHost.ProgressBox>? UpdateBox;
        /// <summary>
        /// `Status`
        /// </summary>
        public Func<(double Fraction, string Line)>? Status;   //  what the timer paints
        /// <summary>
        /// `OffersAdmin`
        /// </summary>
        public bool OffersAdmin;
        /// <summary>
        /// `AdminChosen`
        /// </summary>
        public bool AdminChosen;
    }

    /// <summary>Whether an operation runs in the background.</summary>
    private sealed class Flow
    {
        /// <summary>
        /// `Background`
        /// </summary>
        public bool Background;
        /// <summary>The last server step failed (rather than being cancelled).</summary>
        public bool Failed;
    }

    //  A remote file opened for editing locally, watched for changes.
    private sealed class RemoteEditWatch(string remotePath, string local, FileSystemWatcher watcher)
    {
        /// <summary>
        /// `RemotePath`
        /// </summary>
        public string RemotePath { get; } = remotePath;
        /// <summary>
        /// `Local`
        /// </summary>
        public string Local { get; } = local;
        /// <summary>
        /// `Watcher`
        /// </summary>
        public FileSystemWatcher Watcher { get; } = watcher;
        /// <summary>
        /// `LastWriteUtc`
        /// </summary>
        public DateTime LastWriteUtc;
        /// <summary>
        /// `LastLength`
        /// </summary>
        public long LastLength;
        /// <summary>
        /// `Pending`
        /// </summary>
        public int Pending;
        /// <summary>
        /// It allows one holder at a time for this watched file.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    /// <summary>Target rows of a server-side operation.</summary>
    private sealed class ServerTargets
    {
        /// <summary>
        /// `Items`
        /// </summary>
        public List<FileItem> Items = [];
        /// <summary>
        /// `Names`
        /// </summary>
        public Dictionary<FileItem, string> Names = [];
        /// <summary>
        /// `SkippedByRule`
        /// </summary>
        public int SkippedByRule;
        /// <summary>
        /// `Replace`
        /// </summary>
        public HashSet<FileItem> Replace = [];
        /// <summary>
        /// `Ask`
        /// </summary>
        public RemoteConflictAsk? Ask;
        /// <summary>
        /// `NameOf`
        /// </summary>
        /// <param name="it">Item to inspect.</param>
        public string NameOf(FileItem it) => Names.TryGetValue(it, out string? name) ? name : it.Name;
    }
}
