/*
 * Lists the installed font families, each once, with whether it is fixed-pitch. All() asks GDI to
 * enumerate families on the screen's device context, collects each reported face name into a
 * case-insensitive map, and returns the map's entries as pairs.
 */
using System.Runtime.InteropServices;

namespace CaptainsDeck.App.Interop;

/// <summary>The font families installed in Windows, each with whether it is monospaced.</summary>
public static class InstalledFonts
{
    private const byte DEFAULT_CHARSET = 1;
    private const byte FIXED_PITCH = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LOGFONTW
    {
        public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
        public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string lfFaceName;
    }

    private delegate int EnumFontProc(ref LOGFONTW font, nint metrics, uint type, nint param);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int EnumFontFamiliesExW(nint hdc, ref LOGFONTW font, EnumFontProc proc, nint param, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint hdc);

    public static IReadOnlyList<(string Family, bool Mono)> All()
    {
        // With DEFAULT_CHARSET a family is reported once per character set it supports, so one
        // name arrives several times; the case-insensitive keys keep one entry.
        var found = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // An empty face name asks for every family, not one.
        var query = new LOGFONTW { lfCharSet = DEFAULT_CHARSET, lfFaceName = "" };
        var hdc = GetDC(0);
        try
        {
            // The low two bits of lfPitchAndFamily hold the pitch, so masking with 3 isolates it.
            EnumFontFamiliesExW(hdc, ref query, (ref LOGFONTW f, nint _, uint _, nint _) =>
            {
                // '@' names are the vertical variants of East Asian fonts.
                if (f.lfFaceName.Length > 0 && f.lfFaceName[0] != '@')
                    found[f.lfFaceName] = (f.lfPitchAndFamily & 3) == FIXED_PITCH;
                // Non-zero keeps the enumeration going.
                return 1;
            }, 0, 0);
        }
        finally { ReleaseDC(0, hdc); }
        return [.. found.Select(kv => (kv.Key, kv.Value))];
    }
}
