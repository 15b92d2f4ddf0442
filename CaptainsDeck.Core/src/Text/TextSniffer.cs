using System.Text;

namespace CaptainsDeck.Core.Text;

/// <summary>Encoding detection for the viewer and editor: BOMs first, then a
/// UTF-8 validity test over the probed bytes, then — when legacy high bytes are
/// what's there — the system's code page, or a keyboard page when the bytes don't
/// look like the system's page.</summary>
public static class TextSniffer
{
    // Single-byte Latin pages: accented letters there mostly stand alone between
    // ASCII, so long runs of high bytes point at some other page.
    private static readonly HashSet<int> LatinPages = new() { 1250, 1252, 1254, 1257, 1258, 28591 };

    static TextSniffer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static Encoding DetectEncoding(byte[] b, out bool binary, int systemPage,
        IReadOnlyList<int> keyboardPages)
    {
        binary = false;
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(true);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode;
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode;
        int probe = Math.Min(b.Length, 65536);
        int nulls = 0;
        for (int i = 0; i < probe; i++) if (b[i] == 0) nulls++;
        if (nulls > 0)
        {
            // Nulls mean binary, unless they sit on nearly every odd byte and on no
            // even byte: BOM-less little-endian UTF-16 text.
            int evenNulls = 0, oddNulls = 0;
            for (int i = 0; i + 1 < probe; i += 2)
            {
                if (b[i] == 0) evenNulls++;
                if (b[i + 1] == 0) oddNulls++;
            }
            if (probe >= 4 && oddNulls > probe / 2 * 0.9 && evenNulls == 0)
                return Encoding.Unicode;
            binary = true;
            return Encoding.Latin1;
        }
        try
        {
            new UTF8Encoding(false, true).GetCharCount(b, 0, TrimPartialUtf8(b, probe));
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException) { return GuessLegacy(b, probe, systemPage, keyboardPages); }
    }

    /// <summary>The page for bytes that aren't UTF-8: the system's, unless that is a
    /// Latin page and most high bytes come in runs — then the first keyboard page
    /// outside the Latin family, other than the system's, when there is one.</summary>
    public static Encoding GuessLegacy(byte[] b, int probe, int systemPage, IReadOnlyList<int> keyboardPages)
    {
        int page = systemPage;
        if (LatinPages.Contains(systemPage))
        {
            int high = 0, connective = 0;
            for (int i = 0; i < probe; i++)
            {
                if (b[i] < 0x80) continue;
                high++;
                if (i > 0 && b[i - 1] >= 0x80 || i + 1 < probe && b[i + 1] >= 0x80) connective++;
            }
            if (high >= 4 && connective > high * 0.6)
            {
                int ownFamily = keyboardPages.FirstOrDefault(p => !LatinPages.Contains(p) && p != systemPage);
                if (ownFamily != 0) page = ownFamily;
            }
        }
        try { return Encoding.GetEncoding(page); }
        catch (Exception) { return Encoding.Latin1; }
    }

    private static int TrimPartialUtf8(byte[] b, int n)
    {
        if (n == b.Length) return n;
        int start = n;
        // At most three continuation bytes trail any lead byte: step back until the
        // lead, then decode only up to it.
        for (; start > 0 && n - start < 4 && (b[start - 1] & 0xC0) == 0x80; start--) { }
        return start > 0 && (b[start - 1] & 0xC0) == 0xC0 ? start - 1 : n;
    }

    public static string EncodingName(Encoding e) =>
        e switch
        {
            UTF8Encoding => e.GetPreamble().Length > 0 ? "UTF-8 BOM" : "UTF-8",
            UnicodeEncoding => e.CodePage == 1201 ? "UTF-16 BE" : "UTF-16",
            _ => e.WebName,
        };

    /// <summary>Classic hexadecimal dump: offsets, sixteen pairs in two groups of
    /// eight, and the printable-ASCII column (dots otherwise).</summary>
    public static string Hex(byte[] b, int count)
    {
        StringBuilder sb = new(count / 16 * 80 + 80);
        for (int i = 0; i < count; i += 16)
        {
            sb.Append(i.ToString("X8")).Append("  ");
            for (int j = 0; j < 16; j++)
            {
                if (i + j < count) sb.Append(b[i + j].ToString("X2")).Append(' ');
                else sb.Append("   ");
                if (j == 7) sb.Append(' ');
            }
            sb.Append(' ');
            for (int j = 0; j < 16 && i + j < count; j++)
            {
                byte c = b[i + j];
                sb.Append(c is >= 32 and < 127 ? (char)c : '.');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
