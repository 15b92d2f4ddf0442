/*
 * Probes a fixed table of programs against the Program Files, Program Files (x86) and local
 * application data folders. It returns one ExternalTool for each program whose file exists there.
 * Find walks the entries in table order, tries every root against each entry's places, and keeps
 * the first hit; entries with no hit are left out.
 */
using CaptainsDeck.Core.Settings;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// Finds a few well-known programs on the usual install paths and offers them as external tools.
/// It looks under Program Files, Program Files (x86) and %LOCALAPPDATA% and never writes. The set
/// is a fixed list of names with the arguments each is most often launched with.
/// </summary>
public static class ToolDiscovery
{
    /// <summary>
    /// Places are relative to a search root and tried in their listed order; Find never reads Exe.
    /// Types becomes the tool's Extensions, where an empty string means the tool applies to every
    /// file.
    /// </summary>
    private sealed record Known(string Name, string Exe, string Arguments, string Types, params string[] Places);

    /// <summary>
    /// The result keeps this table's order, so reordering entries reorders what the picker shows.
    /// </summary>
    private static readonly Known[] s_known =
    {
        new("VS Code", "Code.exe", "\"%p\"", "",
            @"Programs\Microsoft VS Code\Code.exe", @"Microsoft VS Code\Code.exe"),
        new("Notepad++", "notepad++.exe", "\"%p\"", "", @"Notepad++\notepad++.exe"),
        new("Sublime Text", "sublime_text.exe", "\"%p\"", "", @"Sublime Text\sublime_text.exe", @"Sublime Text 3\sublime_text.exe"),
        new("WinMerge (compare with the other pane)", "WinMergeU.exe", "\"%p\" \"%o\"", "", @"WinMerge\WinMergeU.exe", @"Programs\WinMerge\WinMergeU.exe"),
        new("Beyond Compare (compare with the other pane)", "BCompare.exe", "\"%p\" \"%o\"", "", @"Beyond Compare 5\BCompare.exe", @"Beyond Compare 4\BCompare.exe"),
        new("7-Zip File Manager", "7zFM.exe", "\"%p\"", "", @"7-Zip\7zFM.exe"),
        new("HxD hex editor", "HxD.exe", "\"%p\"", "", @"HxD\HxD.exe"),
        new("Paint.NET", "paintdotnet.exe", "\"%p\"", "jpg, jpeg, png, gif, bmp, tif, tiff, webp", @"paint.net\paintdotnet.exe"),
        new("GIMP", "gimp.exe", "\"%p\"", "jpg, jpeg, png, gif, bmp, tif, tiff, webp, xcf, psd",
            @"GIMP 3\bin\gimp.exe", @"GIMP 2\bin\gimp-2.10.exe", @"Programs\GIMP 3\bin\gimp.exe"),
        new("IrfanView", "i_view64.exe", "\"%p\"", "jpg, jpeg, png, gif, bmp, tif, tiff, webp", @"IrfanView\i_view64.exe"),
        new("VLC media player", "vlc.exe", "\"%p\"", "mp4, mkv, avi, mov, webm, mp3, flac, wav, ogg, m4a", @"VideoLAN\VLC\vlc.exe"),
        new("Git Bash here", "git-bash.exe", "\"--cd=%d\"", "", @"Git\git-bash.exe"),
        new("Everything search", "Everything.exe", "-path \"%d\"", "", @"Everything\Everything.exe", @"Everything 1.5a\Everything64.exe"),
        new("Visual Studio Code Insiders", "Code - Insiders.exe", "\"%p\"", "", @"Programs\Microsoft VS Code Insiders\Code - Insiders.exe"),
    };

    /// <summary>Which of the known programs are installed, found by probing their usual folders.</summary>
    public static List<ExternalTool> Find()
    {
        // GetFolderPath gives an empty string for a folder that is unavailable, so empty roots are
        // dropped. Distinct, ignoring case as Windows paths do, stops a folder from being probed
        // twice when two special folders resolve to the same place.
        List<string> roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        }.Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var found = new List<ExternalTool>();
        foreach (Known known in s_known)
        {
            string? path = null;
            foreach (string root in roots)
            {
                foreach (string part in known.Places)
                    try
                    {
                        // A path that is malformed or denied access just counts as absent, and the
                        // search moves on to the next place.
                        if (File.Exists(Path.Combine(root, part))) { path = Path.Combine(root, part); break; }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
                // The inner break only leaves the places loop. Because this outer break follows
                // it, a root wins over later roots: VS Code found under Program Files is taken
                // before LocalApplicationData is checked.
                if (path is not null) break;
            }
            if (path is null) continue;
            found.Add(new ExternalTool(known.Name, path, known.Arguments) { Extensions = known.Types });
        }
        return found;
    }
}
