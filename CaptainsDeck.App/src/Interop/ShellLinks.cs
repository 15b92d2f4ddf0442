/*
 * Writes a Windows shortcut file by creating the shell's link COM object, setting its target and
 * start folder, and saving it through its IPersistFile interface. The COM object is released in
 * the finally, even when setting a value or saving throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CaptainsDeck.App.Interop;

/// <summary>Windows shortcuts (.lnk files) through the shell's ShellLink object.</summary>
public static class ShellLinks
{
    /// <summary>Writes a shortcut at <paramref name="link"/> that opens <paramref name="target"/>.</summary>
    public static void Create(string link, string target)
    {
        // Casting the new COM object to the interface queries it for that interface; the same
        // object is cast to IPersistFile for saving.
        var shellLink = (IShellLinkW)new ShellLink();
        try
        {
            shellLink.SetPath(target);
            // The target's folder is where the program starts, as Explorer's own shortcuts do.
            shellLink.SetWorkingDirectory(Path.GetDirectoryName(target) ?? "");
            ((IPersistFile)shellLink).Save(link, true);
        }
        finally { Marshal.ReleaseComObject(shellLink); }
    }

    /// <summary>
    /// ComImport with this GUID makes `new ShellLink()` create the COM class rather than a managed
    /// object.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// A ComImport interface is called by slot position, so every method stays declared in this
    /// order even though only SetPath and SetWorkingDirectory are used; removing or reordering one
    /// would call the wrong native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, nint data, uint flags);
        void GetIDList(out nint pidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
