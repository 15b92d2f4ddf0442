/*
 * Runs the local file jobs through the real engine and registry on a temporary folder: copy, move,
 * copy-as, rename, delete, replace, resumed copies, the flat and synthetic views, the recycle bin
 * store and the admin audit log. Conflicts reach the engine through a prompt that gives the same
 * answer every time and records what it was asked, so a test checks both the results and the order
 * of questions. Each test builds its files with Put and reads paths with P, both relative to the
 * class's folder. A fresh engine is made per test, optionally over a configured local backend.
 */
using System.Text;
using CaptainsDeck.Core.Compare;
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Admin;
using CaptainsDeck.Providers.Flat;
using CaptainsDeck.Providers.Local;

namespace CaptainsDeck.Tests.Providers;

/// <summary>The local jobs, through the registry and the engine as the app joins them.</summary>
public sealed class LocalJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cd-local-").FullName;
    private readonly ProviderRegistry _registry = ProvidersInfo.CreateDefaultRegistry();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Creates parent folders first, so a nested path works in one call.
    /// </summary>
    private string Put(string relative, string text = "x")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private string P(string relative) => Path.Combine(_dir, relative);

    /// <summary>Answers every question the same way and counts the questions.</summary>
    private sealed class Answering(ConflictChoice file, FolderChoice folder) : IOperationPrompt
    {
        public List<string> Asked { get; } = [];

        public Task<ConflictDecision> ResolveConflictAsync(ConflictInfo conflict, CancellationToken cancellationToken)
        {
            lock (Asked) Asked.Add(Path.GetFileName(conflict.TargetPath));
            return Task.FromResult(new ConflictDecision(file));
        }

        public Task<ErrorDecision> ResolveErrorAsync(string path, Exception error, CancellationToken cancellationToken)
            => Task.FromResult(new ErrorDecision(ErrorChoice.Cancel));

        public Task<FolderDecision> ResolveFolderConflictAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
        {
            // A trailing slash marks a folder question apart from a file one.
            lock (Asked) Asked.Add(Path.GetFileName(targetPath) + "/");
            return Task.FromResult(new FolderDecision(folder));
        }
    }

    private static FileOperationEngine Engine(IOperationPrompt prompt, LocalOperationBackend? fs = null)
        => new(fs ?? new LocalOperationBackend(), prompt, new TransferOptions { Folders = FolderConflictPolicy.Ask });

    [Fact]
    public async Task Copy_FileAndTreeIntoAFolderHoldingTheirNames_AsksAndKeepsBoth()
    {
        Put("src/f.txt", "new");
        Put("src/tree/a.txt", "a");
        Put("src/tree/deep/b.txt", "b");
        Put("src/.env", "new env");
        Put("dst/f.txt", "old");
        Put("dst/tree/a.txt", "old a");
        Put("dst/.env", "old env");
        var prompt = new Answering(ConflictChoice.KeepBoth, FolderChoice.Merge);

        var r = await Engine(prompt).CopyAsync([P("src/f.txt"), P("src/tree"), P("src/.env")], P("dst"));

        Assert.True(r.Succeeded);
        // Items are asked in the order given, and a merged folder's own clashes come before the
        // next item: tree/ then a.txt inside it; deep is new in dst, so it raises no question.
        Assert.Equal(["f.txt", "tree/", "a.txt", ".env"], prompt.Asked);
        Assert.Equal("old", File.ReadAllText(P("dst/f.txt")));
        Assert.Equal("new", File.ReadAllText(P("dst/f (2).txt")));
        // .env has no extension, so the number goes at the end: .env (2).
        Assert.Equal("new env", File.ReadAllText(P("dst/.env (2)")));
        Assert.Equal("old a", File.ReadAllText(P("dst/tree/a.txt")));
        Assert.Equal("a", File.ReadAllText(P("dst/tree/a (2).txt")));
        Assert.Equal("b", File.ReadAllText(P("dst/tree/deep/b.txt")));
        Assert.True(File.Exists(P("src/tree/deep/b.txt")));
        // Undo may take back only what landed anew at the top: the kept-both file, not the merged tree.
        Assert.Equal([P("dst/f (2).txt"), P("dst/.env (2)")], r.TopLevel.Where(t => t.TopLevel).Select(t => t.Dest));
    }

    [Fact]
    public async Task CopyAs_AndDuplicate_NameTheCopiesAsTheAppAsks()
    {
        Put("src/report.txt", "r");
        Put("src/.env", "e");
        Directory.CreateDirectory(P("dst"));
        var engine = Engine(new Answering(ConflictChoice.Skip, FolderChoice.Skip));

        var r = await engine.TransferAsAsync(P("src/report.txt"), P("dst"), "summary.txt", move: false);
        // The prompt would skip any clash, so these copies exist only because the engine itself
        // names a copy into its own folder with - Copy.
        var dup = await engine.CopyAsync([P("src/report.txt"), P("src/.env")], P("src"));

        Assert.True(r.Succeeded && dup.Succeeded);
        Assert.Equal("r", File.ReadAllText(P("dst/summary.txt")));
        Assert.Equal("r", File.ReadAllText(P("src/report - Copy.txt")));
        // A name whose only dot leads it has no extension.
        Assert.Equal("e", File.ReadAllText(P("src/.env - Copy")));
    }

    [Fact]
    public async Task Move_FileAndTreeOntoSameNames_OverwritesAndEmptiesTheSource()
    {
        Put("src/f.txt", "new");
        Put("src/tree/a.txt", "a");
        Put("src/tree/deep/b.txt", "b");
        Put("dst/f.txt", "old");
        Put("dst/tree/a.txt", "old a");
        Put("dst/tree/keep.txt", "keep");
        var prompt = new Answering(ConflictChoice.Overwrite, FolderChoice.Merge);

        var r = await Engine(prompt).MoveAsync([P("src/f.txt"), P("src/tree")], P("dst"));

        Assert.True(r.Succeeded);
        Assert.Equal("new", File.ReadAllText(P("dst/f.txt")));
        Assert.Equal("a", File.ReadAllText(P("dst/tree/a.txt")));
        Assert.Equal("b", File.ReadAllText(P("dst/tree/deep/b.txt")));
        // A merge overwrites matching names but leaves files that only the target had.
        Assert.Equal("keep", File.ReadAllText(P("dst/tree/keep.txt")));
        // After the move even the tree folder is gone from src.
        Assert.Empty(Directory.GetFileSystemEntries(P("src")));
    }

    [Fact]
    public async Task RenameNewFolderAndPermanentDelete()
    {
        var fs = new LocalOperationBackend();
        var file = Put("old.txt", "x");
        Put("taken.txt");

        // Rename returns the new path, which the later calls use.
        var renamed = FileOperationEngine.Rename(fs, file, "new.txt");
        // Renaming onto an existing name throws IOException instead of replacing the file.
        Assert.Throws<IOException>(() => FileOperationEngine.Rename(fs, renamed, "taken.txt"));
        var folder = FileOperationEngine.CreateDirectory(fs, _dir, "made");
        Put("made/inner/z.txt");
        // A permanent delete removes the folder with its nested contents.
        var r = await Engine(new Answering(ConflictChoice.Skip, FolderChoice.Skip)).DeleteAsync([folder, renamed], permanently: true);

        Assert.True(r.Succeeded);
        Assert.Equal(["taken.txt"], Directory.GetFileSystemEntries(_dir).Select(Path.GetFileName));
    }

    [Fact]
    public void SyncReplace_OverwritesAnExistingFileThroughATempCopy()
    {
        var source = Put("a/report.txt", "fresh");
        var target = Put("b/report.txt", "stale and longer");

        // CopyInto returns true when the target already existed.
        bool hadOld = SyncReplace.CopyInto(new LocalOperationBackend(), source, target, null, default);

        Assert.True(hadOld);
        // The target held a longer text, and it now reads exactly fresh, with no leftover bytes of
        // the old one.
        Assert.Equal("fresh", File.ReadAllText(target));
        // Only report.txt is left in b, so the temporary copy does not remain.
        Assert.Equal(["report.txt"], Directory.GetFiles(P("b")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task InterruptedLargeCopy_ResumesFromItsPartialFile()
    {
        const int mib = 1024 * 1024;
        // 6 MiB plus 123 bytes leaves a final piece shorter than a MiB; the fixed seed 7 gives the
        // same data on every run.
        var data = new byte[6 * mib + 123];
        new Random(7).NextBytes(data);
        var source = P("big.bin");
        File.WriteAllBytes(source, data);
        Directory.CreateDirectory(P("out"));
        var target = P("out/big.bin");
        // With a 1 MiB minimum, this file is large enough for resuming to apply.
        var fs = new LocalOperationBackend { ResumeInterrupted = true, ResumeMinimumBytes = mib };

        // The first copy is cut off after 3 MiB, as a crash or a cancel would.
        using var cts = new CancellationTokenSource();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            fs.CopyFile(source, target, false, (done, _) => { if (done >= 3 * mib) cts.Cancel(); }, cts.Token));
        Assert.False(File.Exists(target));
        // Mark the partial's head: a resumed copy keeps it, a fresh one would overwrite it.
        using (var part = new FileStream(target + LocalOperationBackend.PartSuffix, FileMode.Open, FileAccess.Write))
            part.Write("RESUMED"u8);

        var r = await Engine(new Answering(ConflictChoice.Skip, FolderChoice.Skip), fs).CopyAsync([source], P("out"));

        Assert.True(r.Succeeded);
        var copied = File.ReadAllBytes(target);
        // The marker is still there, so the second copy continued the partial file rather than
        // starting over, and every byte after it matches the source.
        Assert.Equal("RESUMED", Encoding.ASCII.GetString(copied, 0, 7));
        Assert.Equal(data[7..], copied[7..]);
        // The finished copy leaves no partial file behind.
        Assert.Equal(["big.bin"], Directory.GetFiles(P("out")).Select(Path.GetFileName));
    }

    [Fact]
    public void FlatView_ListsEveryFileBelowTheFolder()
    {
        Put("a.txt");
        Put("sub/b.txt");
        Put("sub/deeper/c.txt");
        // PathFor turns a local folder into the flat view's path.
        var flat = FlatProvider.PathFor(_dir);

        var provider = _registry.Resolve(flat);
        var items = provider.List(flat, default);

        Assert.Equal("flat", provider.Id);
        // Rows are named by their paths relative to the folder, subfolders included.
        Assert.Equal(["a.txt", Path.Combine("sub", "b.txt"), Path.Combine("sub", "deeper", "c.txt")], items.Select(i => i.Name).Order());
        // Enter and drag open what GetLocalPath answers for a row: the file itself.
        Assert.All(items, i => Assert.True(File.Exists(provider.GetLocalPath(i.FullPath))));
        // The view's own path maps back to the folder it flattens.
        Assert.Equal(_dir, provider.GetLocalPath(flat));
    }

    [Fact]
    public void Synthetic_ListsNMadeUpRowsTheSameEachTime()
    {
        // The number in the path sets how many rows are made.
        var provider = _registry.Resolve("synthetic://1000");

        var first = provider.List("synthetic://1000", default);
        var again = provider.List("synthetic://1000", default);

        Assert.Equal(1000, first.Count);
        // Names, sizes and times match on a second listing, so the rows do not change between
        // calls.
        Assert.Equal(first.Select(i => (i.Name, i.Size, i.ModifiedUtc)), again.Select(i => (i.Name, i.Size, i.ModifiedUtc)));
        Assert.Contains(first, i => i.IsDirectory);
        Assert.Null(provider.GetLocalPath("synthetic://1000"));
    }

    /// <summary>A $I record as Windows 10 writes it (version 2) or Vista to 8.1 did (version 1).</summary>
    private static byte[] InfoRecord(int version, string original, long size, DateTime deletedUtc)
    {
        var record = new List<byte>();
        record.AddRange(BitConverter.GetBytes((long)version));
        record.AddRange(BitConverter.GetBytes(size));
        record.AddRange(BitConverter.GetBytes(deletedUtc.ToFileTimeUtc()));
        var path = Encoding.Unicode.GetBytes(original + "\0");
        if (version == 2) record.AddRange(BitConverter.GetBytes(path.Length / 2));
        record.AddRange(path);
        if (version == 1) record.AddRange(new byte[520 - path.Length]);
        return [.. record];
    }

    [Fact]
    public void RecycleBinStore_ListsRestoresAndPurgesThe_I_R_Pairs()
    {
        var bin = P("$Recycle.Bin/S-1-5-21-1-2-3-1001");
        Directory.CreateDirectory(bin);
        var t = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        File.WriteAllBytes(Path.Combine(bin, "$IAAA111.txt"), InfoRecord(2, P("docs/report.txt"), 5, t));
        File.WriteAllText(Path.Combine(bin, "$RAAA111.txt"), "hello");
        // A version 1 record describes a folder, whose $R item is a directory holding cat.jpg.
        File.WriteAllBytes(Path.Combine(bin, "$IBBB222"), InfoRecord(1, P("photos"), 3, t.AddDays(1)));
        Put("$Recycle.Bin/S-1-5-21-1-2-3-1001/$RBBB222/cat.jpg", "cat");
        // A record whose item is gone has nothing to put back.
        File.WriteAllBytes(Path.Combine(bin, "$ICCC333.txt"), InfoRecord(2, P("gone.txt"), 1, t));
        // The report's original place is taken again, so restoring it must use another name.
        Put("docs/report.txt", "someone else's");

        var items = RecycleBinStore.List([bin]);

        Assert.Equal(["photos", "report.txt"], items.Select(i => i.Name));
        Assert.Equal(t.AddDays(1), items[0].DeletedUtc);
        Assert.True(items[0].IsDirectory);
        var report = items[1];
        Assert.Equal(P("docs/report.txt"), report.OriginalPath);
        // FreeName adds a number before the extension, giving report (2).txt.
        var free = RecycleBinStore.FreeName(report.OriginalPath);
        Assert.Equal(P("docs/report (2).txt"), free);

        RecycleBinStore.Restore(report, free);
        RecycleBinStore.Purge(items[0]);

        Assert.Equal("hello", File.ReadAllText(free));
        // Restore and Purge each took away their pair, leaving only the record with no item.
        Assert.Equal(["$ICCC333.txt"], Directory.GetFileSystemEntries(bin).Select(Path.GetFileName));
        // The leftover record is not listed, having no item to show.
        Assert.Empty(RecycleBinStore.List([bin]));
    }

    [Fact]
    public void AdminAudit_ChainVerifies_AndATamperedLineIsCaught()
    {
        var log = P("audit/admin-audit.log");
        var audit = new AdminAudit(log, protect: false);
        audit.Write("copy", "C:\\a -> C:\\b");
        audit.Write("delete", "C:\\old");
        audit.Write("rename", "x -> y");
        // Verify gives 0 for the unchanged log.
        Assert.Equal(0, AdminAudit.Verify(log));

        var lines = File.ReadAllLines(log);
        // One word in the second line, the delete entry, is changed; Verify then gives 2 instead
        // of 0.
        lines[1] = lines[1].Replace("old", "new", StringComparison.Ordinal);
        File.WriteAllLines(log, lines);
        Assert.Equal(2, AdminAudit.Verify(log));
    }
}
