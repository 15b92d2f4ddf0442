using System.Text;

namespace CaptainsDeck.Core.Settings;

/// <summary>
/// Expands the %-variables of a tool's argument line: %P the item under the cursor,
/// %N its name, %D the current folder, %O the other folder, %S the marked items (or
/// the one under the cursor), %% a percent sign. Kept free of Windows Forms.
/// </summary>
public static class ToolArguments
{
    public static string Expand(
        string template,
        string? cursor,
        string folder,
        IReadOnlyList<string> marked,
        string otherFolder)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            // A lone % at the end of the template is copied as it is.
            if (c != '%' || i + 1 >= template.Length)
            {
                sb.Append(c);
                continue;
            }

            char v = template[++i];
            // A variable followed by a quote has a trailing backslash doubled. "%D" in quotes with
            // D:\ gives "D:\\", so the closing quote is not read as escaped.
            bool quoteNext = i + 1 < template.Length && template[i + 1] == '"';

            switch (v)
            {
                case 'P': case 'p': sb.Append(Folder(cursor, ref quoteNext)); break;
                // The trailing backslash is trimmed so a folder gives its own name: C:\a\b\ gives
                // b.
                case 'N': case 'n': sb.Append(cursor == null ? "" : Path.GetFileName(cursor.TrimEnd('\\'))); break;
                case 'D': case 'd': sb.Append(Folder(folder, ref quoteNext)); break;
                case 'O': case 'o': sb.Append(Folder(otherFolder, ref quoteNext)); break;

                case 'S': case 's':
                    // Every file — the marking, or the file the cursor rests on when
                    // nothing is marked. Each file is quoted whole.
                    IReadOnlyList<string> targets = marked.Count > 0
                        ? marked
                        : cursor != null ? [cursor] : [];
                    // Trailing backslashes are trimmed, but a drive root keeps a doubled one.
                    // C:\x\ gives "C:\x" and C:\ gives "C:\\".
                    sb.Append(string.Join(" ", targets.Select(p =>
                        "\"" + p.TrimEnd('\\') + (p.EndsWith(":\\", StringComparison.Ordinal) ? "\\\\" : "") + "\"")));
                    break;

                case '%': sb.Append('%'); break;
                // An unknown letter is kept with its percent sign, so %X stays %X.
                default: sb.Append('%').Append(v); break;
            }
        }
        return sb.ToString();
    }

    private static string Folder(string? v, ref bool quoteNext)
    {
        if (v == null)
            return "";
        return quoteNext && v.EndsWith('\\') ? v + "\\" : v;
    }
}
