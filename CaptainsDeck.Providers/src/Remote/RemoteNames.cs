using System.IO;

namespace CaptainsDeck.Providers.Remote;

public static class RemoteNames
{
    /// <summary>Whether uploads ride in as NFC (existing names keep whatever they crossed with).</summary>
    public static bool UploadNfc { get; set; } = true;

    /// <summary>What a dropped local name should be called there: NFC when UploadNfc is on.</summary>
    public static string ForUpload(string name)
        => UploadNfc && !name.IsNormalized(System.Text.NormalizationForm.FormC)
            ? name.Normalize(System.Text.NormalizationForm.FormC) : name;

    /// <summary>An existing sibling that's the same name in the other normalization form.</summary>
    public static string? DecomposedTwin(IEnumerable<string> namesThere, string nfcName)
    {
        // With uploads left as they are, no twin is looked for.
        if (!UploadNfc) return null;
        foreach (string n in namesThere)
            if (!string.Equals(n, nfcName, StringComparison.Ordinal)
                && string.Equals(n.Normalize(System.Text.NormalizationForm.FormC), nfcName, StringComparison.Ordinal))
                return n;
        return null;
    }

    /// <summary>
    /// A server can hand back anything, and the panes don't read the provider contract.
    /// ".." in particular: Path.Combine does not express containment — 'parent/..' normalizes
    /// to 'parent'.
    /// </summary>
    public static bool IsSafe(string name)
    {
        // Empty names, dot names and names over 255 characters are refused.
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.Length > 255) return false;
        foreach (char c in name)
        {
            // Control chars, and every separator/device char a Windows file name can't hold.
            if (c < 0x20 || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|') return false;
        }
        // Windows drops trailing dots and spaces, so such a name would land under a different
        // name.
        return name[^1] != ' ' && name[^1] != '.';
    }

    /// <summary>List, dropping names that can't be used as file names here.</summary>
    public static IReadOnlyList<RemoteEntry> ListSafe(this IRemoteSession s, string path, CancellationToken ct)
        => s.List(path, ct).Where(e => IsSafe(e.Name)).ToList();

    /// <summary>A local path for remoteName under dir, guaranteed to stay there.</summary>
    public static string LocalChild(string dir, string name)
    {
        if (!IsSafe(name)) throw new IOException("The server sent a file name that can't be used safely here: " + Printable(name));
        // The trailing separator stops "C:\dl" from prefix-matching "C:\dl2\x".
        string parent = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves any ".." before the containment test below.
        string full = Path.GetFullPath(Path.Combine(parent, name));
        // The result must sit exactly one level under dir: inside parent, with no further
        // separator.
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || full.IndexOf(Path.DirectorySeparatorChar, parent.Length) >= 0)
            throw new IOException("The server sent a file name that can't be used safely here: " + Printable(name));
        return full;
    }

    /// <summary>Controls → '?'.</summary>
    private static string Printable(string s)
        => new(s.Select(c => c < 0x20 ? '?' : c).ToArray());

    /// <summary>Printable for dialogs and status text.</summary>
    public static string Display(string s) => Printable(s);
}
