namespace CaptainsDeck.Tests.Core;

/// <summary>A fresh folder under the system temp folder, removed with everything in it on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("cdtest-").FullName;

    /// <summary>Writes a file under the folder, making its parent folders, and returns its full path.</summary>
    public string File(string relative, string text = "", DateTime? modifiedUtc = null)
    {
        string full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        if (modifiedUtc is { } t) System.IO.File.SetLastWriteTimeUtc(full, t);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
