/*
 * Tests folder sizing, transfer pacing, the pausable stream and the file splitter against real
 * temporary files and in-memory streams. The class joins the StaticHooks collection because one
 * test sets the shared TransferControl.Paused flag, which another class running at the same time
 * would also see.
 */
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Split;

namespace CaptainsDeck.Tests.Core;

[Collection(StaticHooks.Name)]
public class FilesTransferTests
{
    [Fact]
    public void FolderSize_CountsHiddenFilesButDoesNotFollowLinks()
    {
        using var tmp = new TempDir();
        tmp.File("in/a.bin", new string('a', 10));
        tmp.File("in/sub/b.bin", new string('b', 20));
        tmp.File("in/.hidden", new string('h', 5));
        tmp.File("out/big.bin", new string('x', 1000));
        Directory.CreateSymbolicLink(Path.Combine(tmp.Path, "in/link"), Path.Combine(tmp.Path, "out"));

        // The three files under "in" add up to 10 + 20 + 5 = 35, so the hidden file is counted;
        // following the link would add out/big.bin and give 1035.
        Assert.Equal(35, FolderSize.Of(Path.Combine(tmp.Path, "in"), CancellationToken.None));
    }

    [Fact]
    public void TransferPacer_OwesTimeOverTheLimitWithinAWindow()
    {
        var p = new TransferPacer();
        Assert.Equal(0, p.Add(1_000_000, 0));           // off
        p.SetLimit(1000, 0);
        // At 1000 bytes a second, 3000 bytes are worth 3 s; only 1 s has passed, so 2 s are owed.
        Assert.Equal(2.0, p.Add(3000, 1.0), 6);          // 3 s worth of bytes after 1 s
        Assert.Equal(0.5, p.Add(500, 4.25), 6);          // an idle spell over 3 s starts a new window
        // A negative limit ends up as 0, the same as no limit.
        p.SetLimit(-5, 5);
        Assert.Equal(0, p.Limit);
    }

    [Fact]
    public async Task GatedStream_HoldsWritesWhilePausedAndCancelsOutOfAPause()
    {
        var sink = new MemoryStream();
        using var gated = new GatedStream(sink, CancellationToken.None);
        using var cts = new CancellationTokenSource();
        using var cancellable = new GatedStream(new MemoryStream(), cts.Token);
        Task write, cancelled;
        // PausedSeconds is read before the pause so that only this test's pause is measured, as a
        // difference.
        double pausedBefore = TransferControl.PausedSeconds;
        TransferControl.Paused = true;
        try
        {
            write = Task.Run(() => gated.Write(new byte[3], 0, 3));
            cancelled = Task.Run(() => cancellable.Write(new byte[3], 0, 3));
            // Neither write can finish while paused, so after 300 ms the first is still pending
            // and the sink is still empty.
            await Task.Delay(300);
            Assert.False(write.IsCompleted);
            Assert.Equal(0, sink.Length);
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        }
        finally { TransferControl.Paused = false; }

        await write.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(3, sink.Length);
        // 0.25 s leaves a margin under the 300 ms the test waited while paused.
        Assert.True(TransferControl.PausedSeconds - pausedBefore >= 0.25);
    }

    [Fact]
    public void FileSplitter_SplitsAndCombinesWithItsChecksum()
    {
        using var tmp = new TempDir();
        var data = new byte[2500];
        new Random(1).NextBytes(data);
        string file = Path.Combine(tmp.Path, "movie.mkv");
        File.WriteAllBytes(file, data);
        string parts = Path.Combine(tmp.Path, "parts");
        Directory.CreateDirectory(parts);

        // 2500 bytes in 1000-byte parts give 1000, 1000 and 500.
        var written = FileSplitter.Split(file, 1000, parts);
        Assert.Equal(new[] { "movie.mkv.001", "movie.mkv.002", "movie.mkv.003" }, written.Select(Path.GetFileName));
        Assert.Equal(written, FileSplitter.PartsInFolder(parts, "movie.mkv"));

        string output = Path.Combine(tmp.Path, "joined");
        // Combine is given the second part, not the first, and still finds all three.
        var joined = FileSplitter.Combine(written[1], output);
        Assert.Equal((true, (string?)null, 3), (joined.Verified, joined.Problem, joined.Parts));
        Assert.Equal(data, File.ReadAllBytes(joined.Output));

        // A smaller split removes the leftover third part.
        Assert.Equal(2, FileSplitter.Split(file, 2000, parts).Count);
        Assert.False(File.Exists(written[2]));

        // A file cut short while it is split ends the split instead of writing empty parts forever.
        File.WriteAllBytes(file, new byte[15_000]);
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The callback empties the file partway through the split, and the token ends the test
        // after five seconds if the split never stops.
        Assert.Equal(2, FileSplitter.Split(file, 5000, parts, _ => File.WriteAllBytes(file, []), limit.Token).Count);
    }

    [Fact]
    public void FileSplitter_CombineRefusesDamagedOrExtraParts()
    {
        using var tmp = new TempDir();
        string file = tmp.File("doc.txt", new string('z', 300));
        string parts = Path.Combine(tmp.Path, "p");
        Directory.CreateDirectory(parts);
        var written = FileSplitter.Split(file, 100, parts);
        string output = Path.Combine(tmp.Path, "out");

        byte[] second = File.ReadAllBytes(written[1]);
        // Changing one byte of a part leaves its length alone, so only the checksum catches the
        // damage.
        second[0] = (byte)'y';
        File.WriteAllBytes(written[1], second);
        var damaged = FileSplitter.Combine(written[0], output);
        Assert.False(damaged.Verified);
        Assert.Contains("SHA-256", damaged.Problem);
        Assert.Empty(Directory.GetFiles(output));   // neither the output nor the scratch file stays

        File.WriteAllText(Path.Combine(parts, "doc.txt.004"), "stray");
        Assert.Contains("doc.txt.004 and later", FileSplitter.Combine(written[0], output).Problem);
    }

    /// <summary>
    /// "1,5 gb" takes a comma as the decimal point: 1.5 × 1024³ = 1610612736, and "2M" is 2 × 1024²
    /// = 2097152.
    /// </summary>
    [Theory]
    [InlineData("512", 512L)]
    [InlineData("1,5 gb", 1610612736L)]
    [InlineData("2M", 2097152L)]
    [InlineData("0", null)]
    [InlineData("ten", null)]
    public void FileSplitter_ParsesPartSizes(string text, long? expected)
        => Assert.Equal(expected, FileSplitter.ParseSize(text));
}

/// <summary>
/// Classes that set the app's static hooks or flags (the transfer pause, the archive password prompt,
/// document text) run alone, so no class running alongside sees them set.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StaticHooks
{
    /// <summary>
    /// The same constant names the collection here and in each class's Collection attribute, so the
    /// two always match.
    /// </summary>
    public const string Name = "Static hooks";
}
