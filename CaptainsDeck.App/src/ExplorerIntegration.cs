using Microsoft.Win32;

namespace CaptainsDeck.App;

/// <summary>
/// Windows Explorer hooks, written per user under HKCU\<c>root</c> (normally Software\Classes): an
/// "Open in Captain's Deck" entry on folder, drive and folder-background menus, and the default
/// verb for folders and drives, which makes Captain's Deck the default file manager.
/// </summary>
public static class ExplorerIntegration
{
    private const string MenuVerb = "CaptainsDeck";
    private const string DefaultVerb = "CaptainsDeck.open";
    private const string MenuText = "Open in Captain's Deck";

    // Folder and drive entries get the item itself (%1); the background of an open folder gets
    // the folder shown (%V).
    private static readonly (string Key, string Arg)[] s_menuHosts =
        [(@"Directory\shell", "%1"), (@"Drive\shell", "%1"), (@"Directory\Background\shell", "%V")];
    private static readonly string[] s_defaultHosts = [@"Directory\shell", @"Drive\shell"];

    public static bool IsInstalled(string root) => Exists($@"{root}\Directory\shell\{MenuVerb}\command");

    public static void Install(string exe, string root)
    {
        foreach (var (host, arg) in s_menuHosts)
            WriteVerb($@"{root}\{host}\{MenuVerb}", MenuText, exe, arg);
    }

    /// <summary>Takes out the menu entries and the default-file-manager verb. Uninstall calls it with
    /// the usual root.</summary>
    public static void Remove(string root = @"Software\Classes")
    {
        foreach (var (host, _) in s_menuHosts)
            Registry.CurrentUser.DeleteSubKeyTree($@"{root}\{host}\{MenuVerb}", false);
        SetDefault(false, "", root);
    }

    public static bool IsDefault(string root)
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"{root}\Directory\shell");
        return string.Equals(key?.GetValue(null) as string, DefaultVerb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>On: folders and drives opened anywhere in Windows open here. Off: Explorer's own verb
    /// is the default again (only when it was ours).</summary>
    public static void SetDefault(bool on, string exe, string root)
    {
        foreach (var host in s_defaultHosts)
        {
            if (on)
            {
                WriteVerb($@"{root}\{host}\{DefaultVerb}", MenuText, exe, "%1");
                using var shell = Registry.CurrentUser.CreateSubKey($@"{root}\{host}");
                shell.SetValue(null, DefaultVerb);
                continue;
            }
            using (var shell = Registry.CurrentUser.OpenSubKey($@"{root}\{host}", writable: true))
                if (shell != null && string.Equals(shell.GetValue(null) as string, DefaultVerb, StringComparison.OrdinalIgnoreCase))
                    shell.DeleteValue("", false);
            Registry.CurrentUser.DeleteSubKeyTree($@"{root}\{host}\{DefaultVerb}", false);
        }
    }

    private static void WriteVerb(string verbKey, string text, string exe, string arg)
    {
        using var verb = Registry.CurrentUser.CreateSubKey(verbKey);
        verb.SetValue(null, text);
        verb.SetValue("Icon", exe);
        using var command = verb.CreateSubKey("command");
        command.SetValue(null, $"\"{exe}\" \"{arg}\"");
    }

    private static bool Exists(string key)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k != null;
    }
}
