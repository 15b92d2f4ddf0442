/*
 * Gives each test a unique temporary folder, with helpers to build paths and small files under it,
 * and removes it on disposal.
 */
namespace CaptainsDeck.Tests.CoreApp;

/// <summary>A folder of the test's own, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("cd-coreapp-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string File(string relative, string text = "x")
    {
        string full = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        // An IOException during removal is ignored, so a file still held open does not fail a test
        // that already passed.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
