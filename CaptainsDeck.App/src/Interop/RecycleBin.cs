using System.Runtime.InteropServices;

namespace CaptainsDeck.App.Interop;

/// <summary>The Recycle Bin's totals over all drives, as the shell reports them.</summary>
public static class RecycleBin
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref SHQUERYRBINFO info);

    /// <summary>Item count and bytes, or null when the shell can't say (e.g. no bin on this system).</summary>
    public static (long Count, long Size)? Query()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        try
        {
            // A null root asks about every drive's bin at once.
            return SHQueryRecycleBinW(null, ref info) == 0 ? (info.i64NumItems, info.i64Size) : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }
}
