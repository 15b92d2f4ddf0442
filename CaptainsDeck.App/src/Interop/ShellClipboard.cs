using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CaptainsDeck.App.Interop;

/// <summary>
/// The Windows clipboard in Explorer's formats: files as CF_HDROP with the "Preferred DropEffect"
/// that tells a cut from a copy, and plain Unicode text. The clipboard is opened for the given
/// window; another program holding it makes the call retry briefly, then throw IOException.
/// </summary>
public static class ShellClipboard
{
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const int DROPEFFECT_COPY = 1, DROPEFFECT_MOVE = 2, DROPEFFECT_LINK = 4;

    private static readonly uint s_dropEffect = RegisterClipboardFormatW("Preferred DropEffect");

    public static bool HasFiles() => IsClipboardFormatAvailable(CF_HDROP);

    public static void SetText(nint hwnd, string text) =>
        Write(hwnd, (CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0")));

    public static string? GetText(nint hwnd)
    {
        if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
        Open(hwnd);
        try
        {
            var h = GetClipboardData(CF_UNICODETEXT);
            if (h == 0) return null;
            var p = GlobalLock(h);
            try { return p == 0 ? null : Marshal.PtrToStringUni(p); }
            finally { GlobalUnlock(h); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Puts files on the clipboard for Explorer and other programs to paste; a cut makes
    /// the paste a move.</summary>
    public static void SetFiles(nint hwnd, IReadOnlyList<string> paths, bool cut)
    {
        // DROPFILES: offset of the list (20), a point and flag nobody reads, then fWide = 1, followed
        // by the paths, each ending in a NUL, and one more NUL at the end.
        var list = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var drop = new byte[20 + list.Length];
        BitConverter.GetBytes(20).CopyTo(drop, 0);
        BitConverter.GetBytes(1).CopyTo(drop, 16);
        list.CopyTo(drop, 20);
        var effect = BitConverter.GetBytes(cut ? DROPEFFECT_MOVE : DROPEFFECT_COPY | DROPEFFECT_LINK);
        Write(hwnd, (CF_HDROP, drop), (s_dropEffect, effect));
    }

    /// <summary>The files on the clipboard and whether they were cut, or null when there are none.</summary>
    public static (List<string> Paths, bool Cut)? GetFiles(nint hwnd)
    {
        if (!HasFiles()) return null;
        Open(hwnd);
        try
        {
            var h = GetClipboardData(CF_HDROP);
            if (h == 0) return null;
            var paths = new List<string>();
            uint n = DragQueryFileW(h, uint.MaxValue, null, 0);
            for (uint i = 0; i < n; i++)
            {
                var sb = new StringBuilder((int)DragQueryFileW(h, i, null, 0) + 1);
                DragQueryFileW(h, i, sb, (uint)sb.Capacity);
                paths.Add(sb.ToString());
            }
            bool cut = false;
            var e = GetClipboardData(s_dropEffect);
            if (e != 0)
            {
                var p = GlobalLock(e);
                try { cut = p != 0 && (Marshal.ReadInt32(p) & DROPEFFECT_MOVE) != 0; }
                finally { GlobalUnlock(e); }
            }
            return (paths, cut);
        }
        finally { CloseClipboard(); }
    }

    public static void Clear(nint hwnd)
    {
        Open(hwnd);
        try { EmptyClipboard(); }
        finally { CloseClipboard(); }
    }

    private static void Write(nint hwnd, params (uint Format, byte[] Data)[] items)
    {
        Open(hwnd);
        try
        {
            EmptyClipboard();
            foreach (var (format, data) in items)
            {
                var h = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
                if (h == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                var p = GlobalLock(h);
                Marshal.Copy(data, 0, p, data.Length);
                GlobalUnlock(h);
                // On success the clipboard owns the memory; on failure it stays ours to free.
                if (SetClipboardData(format, h) == 0)
                {
                    var error = Marshal.GetLastWin32Error();
                    GlobalFree(h);
                    throw new Win32Exception(error);
                }
            }
        }
        finally { CloseClipboard(); }
    }

    private static void Open(nint hwnd)
    {
        // Another program may hold the clipboard for a moment (clipboard managers do).
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(hwnd)) return;
            Thread.Sleep(25);
        }
        throw new IOException("The clipboard is in use by another program.");
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint mem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFileW(nint drop, uint index, StringBuilder? file, uint max);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint mem);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint mem);
}
