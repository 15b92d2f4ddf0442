/*
 * Tests archives and search through the default provider registry as the app joins them: a
 * password zip and a 7z archive are written from fixed bytes, browsed and partly extracted, and a
 * search runs over documents and zip contents. The password prompt and the document text reader
 * are static hooks on their classes, set by the tests and cleared in Dispose, and the collection
 * attribute keeps the class from running alongside others that use them. BrowseAndExtract checks
 * the same two-file layout for every archive type. Search starts a job, waits for it to finish and
 * lists the results through the location the job exposes.
 */
using System.IO.Compression;
using CaptainsDeck.Core.Search;
using CaptainsDeck.Core.Vfs;
using CaptainsDeck.Providers;
using CaptainsDeck.Providers.Archives;
using CaptainsDeck.Providers.Search;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ArchiveRouter = CaptainsDeck.Providers.Archives.Archives;

namespace CaptainsDeck.Tests.Providers;

/// <summary>Archives browsed and extracted, and searches, through the registry as the app joins them.</summary>
[Collection(CaptainsDeck.Tests.Core.StaticHooks.Name)]
public sealed class ArchiveSearchTests : IDisposable
{
    // Made with p7zip: docs/s.txt ("inside seven\n") and top.txt ("top\n"). SharpCompress reads
    // 7z but cannot write it, and .NET writes no encrypted zip, so these two are kept as bytes.
    private const string SevenZip = "N3q8ryccAATW1APFgQAAAAAAAAAhAAAAAAAAALMnymwBABBpbnNpZGUgc2V2ZW4KdG9wCgAAAIEzB64Pz0tvjAfIQ39Bsfr95GF56W09WXQItuQ4QrCREBPtXCHVw7tusRFpeOSpEGNAN9G2EUbIHmTEdcWaKq0tB4P5i/iyghczH+X3SODdLeHgaFP/OLyBqspPp/DAKM5i3zljFyVyAAAXBhUBCWwABwsBAAEjAwEBBV0AEAAADICSCgFbEx2lAAA=";
    // The same two files in a ZipCrypto zip with the password "secret".
    private const string LockedZip = "UEsDBBQAAAAAAIelj10AAAAAAAAAAAAAAAAFAAAAZG9jcy9QSwMEFAABAAAAh6WPXW+r/ZwZAAAADQAAAAoAAABkb2NzL3MudHh0gQOwSDU/AZMklzMYwfaKUCVpXA1xQolHIFBLAwQUAAEAAACHpY9dIvR4SRAAAAAEAAAABwAAAHRvcC50eHRc1ydJAFwSITiyRrtqRJBYUEsBAj8DFAAAAAAAh6WPXQAAAAAAAAAAAAAAAAUAJAAAAAAAAAAQgO1BAAAAAGRvY3MvCgAgAAAAAAABABgAOFrCCtWM3QEAAAAAAAAAAAAAAAAAAAAAUEsBAj8DFAABAAAAh6WPXW+r/ZwZAAAADQAAAAoAJAAAAAAAAAAggKSBIwAAAGRvY3Mvcy50eHQKACAAAAAAAAEAGAA4WsIK1YzdAQAAAAAAAAAAAAAAAAAAAABQSwECPwMUAAEAAACHpY9dIvR4SRAAAAAEAAAABwAkAAAAAAAAACCApIFkAAAAdG9wLnR4dAoAIAAAAAAAAQAYADhawgrVjN0BAAAAAAAAAAAAAAAAAAAAAFBLBQYAAAAAAwADAAwBAACZAAAAAAA=";

    private readonly string _dir = Directory.CreateTempSubdirectory("cd-arc-").FullName;
    private readonly ProviderRegistry _registry = ProvidersInfo.CreateDefaultRegistry();

    public void Dispose()
    {
        // The hooks are static: put back, so other classes running alongside don't see the test's.
        ArchiveProviderBase.PasswordPrompt = null;
        FileSearch.DocumentText = null;
        Directory.Delete(_dir, recursive: true);
    }

    private string P(string relative) => Path.Combine(_dir, relative);

    /// <summary>
    /// Each entry's writer is disposed before the next entry is created, so only one entry stream
    /// is open at a time.
    /// </summary>
    private string Zip(string name, params (string Entry, string Text)[] entries)
    {
        var path = P(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        return path;
    }

    /// <summary>Lists the archive's root and docs/, then extracts docs/ and returns its file's text.</summary>
    private string BrowseAndExtract(string archive, string expectedScheme)
    {
        var root = ArchiveRouter.BrowsePath(archive)!;
        var provider = _registry.Resolve(root);
        Assert.StartsWith(expectedScheme, root);
        Assert.Equal(["docs", "top.txt"], provider.List(root, default).Select(i => i.Name).Order());
        // docs holds one entry, so Single fails if the listing adds or drops rows.
        var docs = provider.List(root + "docs", default).Single();
        Assert.Equal("s.txt", docs.Name);

        var target = Directory.CreateTempSubdirectory("cd-out-").FullName;
        try
        {
            // Extract returns the top-level paths it wrote, here just the extracted docs folder.
            var written = ((ArchiveProviderBase)provider).Extract([root + "docs"], target);
            Assert.Equal([Path.Combine(target, "docs")], written);
            return File.ReadAllText(Path.Combine(target, "docs", "s.txt"));
        }
        finally { Directory.Delete(target, true); }
    }

    [Fact]
    public void PasswordZip_AsksForThePasswordToExtract()
    {
        var zip = P("locked.zip");
        File.WriteAllBytes(zip, Convert.FromBase64String(LockedZip));
        var asked = 0;
        // The first call answers wrong and later calls answer secret; archives other than this zip
        // get null.
        ArchiveProviderBase.PasswordPrompt = (archive, retry) => archive == zip ? (asked++ == 0 ? "wrong" : "secret") : null;

        Assert.Equal("inside seven\n", BrowseAndExtract(zip, ZipProvider.ZipScheme));
        // Two calls show that a wrong password makes the provider ask again rather than fail.
        Assert.Equal(2, asked);
    }

    [Fact]
    public void SevenZip_BrowsesAndExtracts()
    {
        var archive = P("t.7z");
        File.WriteAllBytes(archive, Convert.FromBase64String(SevenZip));
        Assert.Equal("inside seven\n", BrowseAndExtract(archive, SharpArchiveProvider.ArcScheme));
    }

    private static async Task<IReadOnlyList<string>> Search(ProviderRegistry registry, SearchOptions options)
    {
        var job = SearchProvider.Start(options);
        var done = new TaskCompletionSource();
        // The handler is attached before Running is read, so a job that finishes in between still
        // completes the wait; TrySetResult allows both paths to fire.
        job.Finished += () => done.TrySetResult();
        if (!job.Running) done.TrySetResult();
        // The wait gives up after 30 seconds instead of hanging the run.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Null(job.Error);
        // Results are read back as a location, listed like any folder.
        var path = SearchProvider.PathFor(job);
        return [.. registry.Resolve(path).List(path, default).Select(i => i.Name).Order()];
    }

    [Fact]
    public async Task Search_FindsNamesTextInDocumentsAndEntriesInsideArchives()
    {
        // The hook lets the search read the text inside docx and pdf files.
        FileSearch.DocumentText = DocumentText.Lines;
        File.WriteAllText(P("notes.txt"), "nothing here");
        Directory.CreateDirectory(P("sub"));
        Zip("sub/letter.docx", ("word/document.xml",
            "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + "<w:p><w:r><w:t>Dear reader,</w:t></w:r></w:p><w:p><w:r><w:t>the needle is in Word</w:t></w:r></w:p></w:body></w:document>"));
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(PageSize.A4).AddText("a needle in a PDF", 12, new PdfPoint(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(P("sub/paper.pdf"), pdf.Build());
        Zip("bundle.zip", ("inner/notes.txt", "zipped"), ("inner/other.md", "x"));

        var text = await Search(_registry, new SearchOptions { Root = _dir, Text = "needle" });
        var names = await Search(_registry, new SearchOptions { Root = _dir, Names = "notes*", InsideArchives = true });

        // Names come back relative to the root; notes.txt and the zip hold no needle, so only the
        // two documents match.
        Assert.Equal([Path.Combine("sub", "letter.docx"), Path.Combine("sub", "paper.pdf")], text);
        // A match inside an archive is named as the archive, a › sign and the entry path; other.md
        // does not fit notes*.
        Assert.Equal(["bundle.zip › inner/notes.txt", "notes.txt"], names);
    }
}
