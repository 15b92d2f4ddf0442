/*
 * Checks three small services on their own: the settings store's handling of an unreadable file,
 * the transfer queue's slot limit with waiters, and the undo log's order and failure path. Each
 * test builds its service fresh, with a temporary folder only where files are touched. The queue
 * test shows how entering, cancelling and leaving move jobs between running and waiting. The undo
 * tests push entries and undo them newest first, passing a handler that is asked for a reason
 * whenever a step fails.
 */
using CaptainsDeck.Core.Operations;
using CaptainsDeck.Core.Settings;

namespace CaptainsDeck.Tests.CoreApp;

public class SettingsStoreTests
{
    [Fact]
    public void A_damaged_settings_file_is_set_aside_and_reported()
    {
        using var dir = new TempDir();
        // The store's folder does not exist yet; the test creates it before writing the broken
        // file.
        var store = new SettingsStore(dir.Path("cd", "settings.json"));
        Directory.CreateDirectory(dir.Path("cd"));
        // The JSON is cut off mid-value, so it cannot be parsed.
        File.WriteAllText(store.FilePath, "{ \"showHidden\": tru");
        // Load still returns settings, with defaults such as ShowHidden false, instead of
        // throwing.
        var fresh = store.Load();
        Assert.False(fresh.ShowHidden);
        Assert.NotNull(store.LoadProblem);
        Assert.False(File.Exists(store.FilePath));
        // The broken file is renamed with a .damaged- suffix, not deleted, so its text is kept
        // unchanged.
        string aside = Assert.Single(Directory.GetFiles(dir.Path("cd"), "settings.json.damaged-*"));
        Assert.Equal("{ \"showHidden\": tru", File.ReadAllText(aside));
    }
}

public class TransferQueueTests
{
    [Fact]
    public async Task Third_job_waits_until_one_leaves_and_a_cancelled_waiter_never_runs()
    {
        var slots = new TransferQueue { Limit = 2 };
        Assert.True(await slots.EnterAsync(CancellationToken.None));
        Assert.True(await slots.EnterAsync(CancellationToken.None));
        // With both slots taken, this third entry stays pending instead of completing.
        var third = slots.EnterAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource();
        var fourth = slots.EnterAsync(cancel.Token);
        Assert.False(third.IsCompleted);
        // Both pending entries count as waiting, the cancellable one included, until its token
        // fires.
        Assert.Equal((2, 2), (slots.Running, slots.Waiting));

        cancel.Cancel();
        // A cancelled waiter finishes with false rather than throwing, and never takes a slot.
        Assert.False(await fourth);
        // The freed slot passes to the third job, so Running is back to 2 with nobody waiting.
        slots.Leave();
        Assert.True(await third.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal((2, 0), (slots.Running, slots.Waiting));
    }
}

public class UndoLogTests
{
    [Fact]
    public async Task Undo_moves_items_home_and_removes_the_folder_made_for_them()
    {
        using var dir = new TempDir();
        string made = dir.Path("new");
        Directory.CreateDirectory(made);
        string moved = dir.File("new/a.txt"), home = dir.Path("a.txt");
        // The log is built with 2, and two entries are pushed, which it keeps.
        var log = new UndoLog(2);
        log.Push(new UndoEntry("Copy", [new UndoStep(UndoKind.Copy, dir.File("src.txt"), dir.File("copy.txt"))]));
        // The entry creates a folder and then moves a file into it; undoing runs the steps back,
        // moving the file home before the folder, now empty, is removed.
        log.Push(new UndoEntry("New folder with", [new UndoStep(UndoKind.NewFolder, "", made), new UndoStep(UndoKind.Move, home, moved)]));

        // UndoAsync returns null when every step of the newest entry succeeds, and the handler is
        // not consulted.
        Assert.Null(await log.UndoAsync((_, ex) => Task.FromResult<string?>(ex.Message)));
        Assert.True(File.Exists(home));
        Assert.False(Directory.Exists(made));
        Assert.Equal("Copy", log.Last?.Label);

        // The copy's place is taken back, so undoing it removes the copy and keeps the source.
        Assert.Null(await log.UndoAsync((_, ex) => Task.FromResult<string?>(ex.Message)));
        Assert.False(File.Exists(dir.Path("copy.txt")));
        Assert.True(File.Exists(dir.Path("src.txt")));
    }

    [Fact]
    public async Task A_move_back_onto_a_taken_place_goes_to_the_error_handler()
    {
        using var dir = new TempDir();
        string from = dir.File("a.txt", "new owner"), to = dir.File("b/a.txt", "moved");
        var log = new UndoLog(5);
        log.Push(new UndoEntry("Move", [new UndoStep(UndoKind.Move, from, to)]));
        UndoStep? failed = null;
        // The original place holds another file, so the move back fails, the handler receives the
        // failing step, and its string becomes UndoAsync's result.
        string? reason = await log.UndoAsync((step, ex) => { failed = step; return Task.FromResult<string?>("kept"); });
        Assert.Equal("kept", reason);
        Assert.Equal(to, failed?.NewPath);
        Assert.Equal("new owner", File.ReadAllText(from));
        // The failed entry leaves the log anyway, and the other file at the original place is
        // untouched.
        Assert.Null(log.Last);
    }
}
