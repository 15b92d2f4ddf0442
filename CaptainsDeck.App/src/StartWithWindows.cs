using Microsoft.Win32;

namespace CaptainsDeck.App;

/// <summary>The per-user Run entry that starts Captain's Deck minimized at sign-in.</summary>
public static class StartWithWindows
{
    private const string ValueName = "CaptainsDeck";
    private const string DefaultRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsOn(string runKey = DefaultRunKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(runKey);
        return key?.GetValue(ValueName) is string;
    }

    /// <summary>Writes or removes the entry; <paramref name="exe"/> defaults to this program.</summary>
    public static void Set(bool on, string? exe = null, string runKey = DefaultRunKey)
    {
        using var key = Registry.CurrentUser.CreateSubKey(runKey);
        if (on) key.SetValue(ValueName, $"\"{exe ?? Environment.ProcessPath}\" --minimized");
        else key.DeleteValue(ValueName, false);
    }
}
