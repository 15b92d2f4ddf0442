using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Compare;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Rename;
using CaptainsDeck.Plugins;
using CaptainsDeck.Providers.Local;
using System.Diagnostics;
using System.IO;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Edit and New file: the files open in an external editor, chosen per extension
/// in Settings, with a default and a fallback to VS Code, then Notepad. Asks first
/// when more than 20 files would open at once.
/// Sync both sides: a plan of <see cref="SyncAction"/>s replayed with
/// <see cref="SyncReplace"/>, the older copy going to the Recycle Bin.
/// Batch rename: the marked items renamed by rules from a dialog, with one undoable
/// entry for the whole batch so Ctrl+Z restores every old name in one go.
/// </summary>
public sealed partial class FileOpsController
{
    /// <summary>
    /// Open the marked files — the ones under the cursor, when there are none —
    /// in the editor. The default editor is per extension (see the settings), and
    /// when <c>Editor</c> is empty, code then Notepad.
    /// </summary>
    public async Task EditAsync()
    {
        Controls.PaneView pane = _window.ActivePane;
        Core.Panes.FileListModel? m = pane.Model;
        if (m is null || pane.ActiveTab is null)
        {
            return;
        }

        // Remote files go through RemoteEditAsync instead of a local path.
        if (IsRemote(pane))
        {
            List<FileItem> remoteTargets = m.GetOperationTargets().Where(i => !i.IsDirectory && !i.IsParentEntry).ToList();
            if (remoteTargets.Count == 0)
            {
                pane.ShowHint("Nothing to edit (folders can't be edited)");
                return;
            }

            await RemoteEditAsync(pane, remoteTargets);
            return;
        }

        // A folder with no file-system path has nothing to hand to a local editor.
        if (pane.ActiveTab.Provider.GetLocalPath(pane.ActiveTab.Path) is null)
        {
            return; // a folder that has no path in the file system
        }

        List<string> files = [.. m.GetOperationTargets().Where(i => !i.IsDirectory && !i.IsParentEntry).Select(i => i.FullPath)];
        if (files.Count == 0)
        {
            pane.ShowHint("Nothing to edit (folders can't be edited)");
            return;
        }

        bool ask = files.Count > 20; // a few is fine; a whole folder at once is what happens by accident
        if (ask)
        {
            Controls.DialogResult answer = await _dialogs.ShowAsync(new DialogSpec("Edit", $"Open {files.Count} files in the editor?")
            {
                Buttons = ["Open", "Cancel"], CancelButton = 1,
            });
            // The flag is reused as "stop", so any answer but Open, including dismissing the
            // dialog, opens nothing.
            ask = answer.Button != 0;
        }

        if (ask)
        {
            return;
        }

        await OpenInEditorAsync(files);
    }

    /// <summary>
    /// Create an empty file and open it in the editor. The dialog's selection
    /// stops before the last extension, so typing replaces the name and leaves
    /// <c>.txt</c>, as elsewhere.
    /// </summary>
    public async Task NewFileAsync()
    {
        Controls.PaneView pane = _window.ActivePane;
        string? dir = pane.ActiveTab?.Provider.GetLocalPath(pane.ActiveTab.Path);
        if (dir is null)
        {
            await Error(pane.ActiveTab?.Provider is JsProvider js
                ? js.ReadOnlyMessage
                : "New files can only be created on local drives for now.");
            return;
        }

        Controls.DialogResult r = await _dialogs.ShowAsync(new DialogSpec("New file", "Create and edit the file:")
        {
            Input = "new.txt", InputSelectLength = 3, // "new" of "new.txt"
            Buttons = ["Create", "Cancel"], CancelButton = 1,
        });
        if (r.Button != 0 || string.IsNullOrWhiteSpace(r.Input))
        {
            return;
        }

        string name = r.Input.Trim();
        try
        {
            // A name with separators such as "a/new.txt" resolves to a nested path, and its
            // folders are created below.
            string full = Path.GetFullPath(Path.Combine(dir, name));
            if (Directory.Exists(full))
            {
                await Error($"'{name}' is a folder.");
                return;
            }

            string? parent = Path.GetDirectoryName(full);
            if (parent is not null)
            {
                // Creating a parent that already exists does nothing.
                Directory.CreateDirectory(parent);
            }

            // An existing file is left as it is and just opened, never truncated.
            if (!File.Exists(full))
            {
                using FileStream _ = File.Create(full); // 0 bytes, and closed before the editor opens it
            }

            // "a/new.txt" lands on "a" — it's the top folder of the relative path
            string topName = Path.GetRelativePath(dir, full).Split(Path.DirectorySeparatorChar)[0];
            await RefreshPane(pane, topName);
            await OpenInEditorAsync([full]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            await Error(ex.Message);
        }
    }

    /// <summary>Groups the files by editor: one launch per editor.</summary>
    private async Task OpenInEditorAsync(IReadOnlyList<string> files)
    {
        Dictionary<string, string> rules = Core.Settings.EditorRules.Parse(_window.Settings.Current.EditorsByExtension);
        string fallback = ResolveEditor(_window.Settings.Current.Editor);
        // Keys are compared ignoring case, so rules naming the same editor in different case give
        // one launch. Each key is resolved again, so a rule can carry quotes or variables.
        foreach (var byEditor in files.GroupBy(f => Core.Settings.EditorRules.EditorFor(f, rules, fallback), StringComparer.OrdinalIgnoreCase))
        {
            await OpenInEditorAsync(byEditor.ToList(), ResolveEditor(byEditor.Key));
        }
    }

    private async Task OpenInEditorAsync(IReadOnlyList<string> files, string editor)
    {
        try
        {
            var psi = new ProcessStartInfo(editor)
            {
                UseShellExecute = true,
                // A wrapper (code.cmd) needs a console behind it — a hidden window instead of a flash of cmd
                WorkingDirectory = Path.GetDirectoryName(files[0]) ?? "",
                WindowStyle = editor.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
            };

            // notepad takes one path per launch; VS Code opens all of them in its window
            bool singleFileEditor = Path.GetFileNameWithoutExtension(editor).Equals("notepad", StringComparison.OrdinalIgnoreCase);
            // Notepad gets only the first file here, and each other file gets its own launch
            // below.
            foreach (string f in singleFileEditor ? files.Take(1) : files)
            {
                psi.ArgumentList.Add(f);
            }

            Process.Start(psi);
            if (singleFileEditor)
            {
                foreach (string f in files.Skip(1))
                {
                    Process.Start(new ProcessStartInfo(editor) { UseShellExecute = true, ArgumentList = { f } });
                }
            }

            Diagnostics.AppLog.Info($"edit: {editor} {files.Count} file(s)");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            await Error($"Couldn't start the editor '{editor}'.\n{ex.Message}\nSet another one in Settings (Ctrl+,) → External Tools.");
        }
    }

    /// <summary>The configured editor, else VS Code, else notepad.</summary>
    public static string ResolveEditor(string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Surrounding quotes are stripped so a pasted quoted path still starts, and variables
            // such as %LOCALAPPDATA% are expanded.
            return Environment.ExpandEnvironmentVariables(configured.Trim().Trim('"'));
        }

        // The search result, notepad.exe included, is cached for the life of the process. An
        // editor installed later is only found after a restart. The order is PATH folders first,
        // then the per-user install, then the machine-wide one.
        return s_autoEditor ??= ((
            Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => Path.Combine(d.Trim(), "code.cmd"))
                .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Microsoft VS Code\\bin\\code.cmd"))
                .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code\\bin\\code.cmd"))
                .FirstOrDefault(File.Exists)) ?? "notepad.exe";
    }

    /// <summary>No undo after — the Recycle Bin keeps each replaced copy, one restore at a time.</summary>
    public async Task RunSyncAsync(IReadOnlyList<SyncAction> actions, long totalBytes)
    {
        // Only one job at a time: a sync is refused while any other job runs.
        if (_jobs.Count > 0)
        {
            _window.ActivePane.ShowHint("Another operation is running: synchronize when it has finished");
            return;
        }

        _busy = true;
        Controls.DialogHost.ProgressBox progress = _dialogs.ShowProgress("Synchronizing", "Cancel");
        using var cts = new CancellationTokenSource();
        progress.CancelRequested += cts.Cancel;

        var sw = Stopwatch.StartNew();
        var timer = _dq.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(150);

        long done = 0, fileSize = 0, fileDone = 0;
        int files = 0, errors = 0, replaced = 0;
        string current = "";
        timer.Tick += (_, _) =>
        {
            // A floor of 0.2 s keeps the first ticks from showing an absurd speed. For example, 1
            // MB after 0.05 s reads as 5 MB/s rather than 20 MB/s.
            double seconds = Math.Max(0.2, sw.Elapsed.TotalSeconds);
            // The worker thread writes the counters and this tick runs on the dispatcher, so the
            // 64-bit values are read atomically.
            long d = Interlocked.Read(ref done);
            // The last argument is true only for files over 4L << 20 = 4,194,304 bytes.
            progress.Update(current, "",
                fileSize > 0 ? (double)Interlocked.Read(ref fileDone) / fileSize : 0,
                totalBytes > 0 ? (double)d / totalBytes : 0,
                $"{files:#,0} files · {Formatting.FormatSize(d)} of {Formatting.FormatSize(totalBytes)} · {Formatting.FormatSize((long)(d / seconds))}/s",
                fileSize > 4L << 20);
        };
        timer.Start();

        var failures = new List<string>();

        try
        {
            await Task.Run(() =>
                {
                    foreach (SyncAction a in actions)
                    {
                        // Cancellation is checked between files. CopyInto gets the same token to
                        // stop inside a large file.
                        cts.Token.ThrowIfCancellationRequested();
                        current = a.Target;
                        try
                        {
                            if (a.CreatesFolder)
                            {
                                _fs.CreateDirectory(a.Target);
                                // A created folder moves no bytes and isn't counted in files.
                                continue; // a folder isn't a file: it doesn't count as an action, a progress or a copied file
                            }

                            string? parent = Path.GetDirectoryName(a.Target);
                            if (parent is not null && !_fs.DirectoryExists(parent))
                            {
                                _fs.CreateDirectory(parent); // the tree said it isn't there: don't trust it
                            }

                            fileSize = a.Size;
                            // The snapshot makes the progress callback set an absolute value, so
                            // repeated reports for one file never add up. After the copy, the
                            // total moves by the planned size. For example, with 10 MB before and
                            // a 3 MB file, it lands on 13 MB whatever the callback reported last.
                            long before = done;
                            if (SyncReplace.CopyInto(_fs, a.Source, a.Target, (n, _) =>
                                {
                                    Interlocked.Exchange(ref fileDone, n);
                                    Interlocked.Exchange(ref done, before + n);
                                }, cts.Token))
                            {
                                // True means an existing target was replaced. The summary reports
                                // these as older copies in the Recycle Bin.
                                replaced++;
                            }

                            Interlocked.Exchange(ref done, before + a.Size);
                            files++;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            errors++;
                            // Only the first six messages are kept for the dialog, while errors
                            // counts every failure.
                            if (failures.Count < 6)
                            {
                                failures.Add($"  {Path.GetFileName(a.Target)}: {ex.Message}");
                            }
                        }
                    }
                }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // they closed it: what landed stays — the next sync shows whatever is left
        }
        finally
        {
            timer.Stop();
            progress.Close();
            // The finally block always clears the busy flag and closes the progress box, even
            // after cancellation or a failure.
            _busy = false;
        }

        Diagnostics.AppLog.Info($"sync: {files} files ({replaced} replaced), {done} bytes, {errors} errors, cancelled={cts.IsCancellationRequested}");
        string same = replaced == 0 ? "" : replaced == 1 ? " (the older copy of 1 file is in the Recycle Bin)"
            : $" (the older copies of {replaced:#,0} files are in the Recycle Bin)";
        // Folders are left out and at most 50 targets are recorded. Counts are logged even when
        // the run was stopped.
        OperationLog.Record("Sync", $"Synchronized {files:#,0} files",
            actions.Where(a => !a.CreatesFolder).Select(a => a.Target).Take(50),
            null, files, done, errors, cts.IsCancellationRequested);
        if (errors > 0)
        {
            await Error($"Synchronized {files:#,0} files{same}; {errors} failed (their old copies are unchanged):\n" + string.Join('\n', failures));
        }
        else
        {
            _window.ActivePane.ShowHint(cts.IsCancellationRequested
                ? $"Stopped after {files:#,0} files{same}"
                : $"Synchronized {files:#,0} files{same}", true);
        }
    }

    /// <summary>
    /// Opens the batch-rename dialog for the operation targets, previews the new
    /// names, applies the renames and pushes a single undo entry. Nothing is
    /// written until the dialog returns its rules.
    /// </summary>
    public async Task BatchRenameAsync()
    {
        // Batch rename needs the BatchRename licence feature, and nothing happens without it.
        if (!_window.License.Require(ProFeature.BatchRename))
        {
            return;
        }

        if (!TryGetSelection(out Controls.PaneView pane, out _, out string? dir))
        {
            return;
        }

        // Every operation target in the batch, parent row excluded.
        var items = pane.Model!.GetOperationTargets()
            .Where(i => !i.IsParentEntry)
            .Select(i => new RenameSource(i.FullPath, i.IsDirectory, i.ModifiedLocal))
            .ToList();
        if (items.Count == 0)
        {
            return;
        }

        RenameRules? rules = await _dialogs.ShowBatchRenameAsync(items, p => File.Exists(p) || Directory.Exists(p));
        if (rules is null)
        {
            return; // cancelled
        }

        // The plan is rebuilt from the returned rules, checking existence against the disk as it
        // is now, not as it was when the dialog opened.
        IReadOnlyList<RenamePreview> plan = BatchRenamer.Preview(items, rules, p => File.Exists(p) || Directory.Exists(p));
        if (!plan.Any(p => p.Changes))
        {
            return; // nothing would change
        }

        // One undo entry for the batch: every successful rename shows back as its
        // own step, so Undo restores each old name in one Ctrl+Z. The steps are kept in the
        // order the renames ran (a chain runs f2→f3 before f1→f2), which Undo takes back in reverse.
        List<UndoStep> undo = [];
        // Apply on a background thread: each change is a rename to the name of its target.
        (int done, List<(string path, string message)> errors) =
            await Task.Run(() => BatchRenamer.Apply(plan, (from, to, isDir) =>
            {
                string renamed = FileOperationEngine.Rename(_fs, from, Path.GetFileName(to));
                undo.Add(new UndoStep(UndoKind.Move, from, renamed));
                return renamed;
            }));

        Diagnostics.AppLog.Info($"batch rename: {done} renamed, {errors.Count} errors");

        Undo.Push(new UndoEntry("Batch rename (" + Items(undo.Count, "1 item") + ")", undo));
        OperationLog.Record("Batch rename", $"Renamed {done} items",
            plan.Where(p => p.Changes).Select(p => p.Source.FullPath),
            dir, done, 0, errors.Count, false);

        pane.Model.ClearMarks();
        RenamePreview? hit = plan.FirstOrDefault(p => p.Changes);
        // The cursor lands on the new name of the first changed item.
        await RefreshPane(pane, hit?.NewName, pane.Model.CursorIndex);

        if (errors.Count > 0)
        {
            await Error($"Renamed {done}; {errors.Count} failed:\n" +
                string.Join("\n", errors.Take(6).Select(e => "  " + Path.GetFileName(e.path) + ": " + e.message)));
        }
        else
        {
            pane.ShowHint($"Renamed {done} item{(done == 1 ? "" : "s")}", true);
        }
    }
}
