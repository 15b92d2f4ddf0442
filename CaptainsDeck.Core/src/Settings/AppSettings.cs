/*
 * Holds the application's persisted preferences as one mutable object whose defaults come from
 * property initializers, plus helpers that maintain its bookmark and recent-folder lists. Path
 * comparisons go through Normalize and SamePath, so bookmark lookup, removal and recent-folder
 * deduplication treat "D:\Music\" and "d:\music" as the same path. UpgradeDefaults is a one-shot
 * migration gated by DefaultsVersion and returns true only on the call that changes anything.
 */
using System.Collections.Generic;
using System.IO;

namespace CaptainsDeck.Core.Settings;

public sealed class AppSettings
{
    /// <summary>
    /// Cap on RecentFolders; PushRecent trims the list to this length.
    /// </summary>
    public const int MaxRecent = 30;
    public const int CurrentVersion = 2;

    public int Version { get; set; } = CurrentVersion;
    public string Theme { get; set; } = "Dark";
    public int TextScalePercent { get; set; } = 100;
    public int RowSpacing { get; set; } = 4;
    public bool TerminalSshOnServerTabs { get; set; }
    public bool TerminalPerTab { get; set; }
    public bool TerminalOpen { get; set; }
    public bool StrictHostKeys { get; set; }
    public bool RetroSounds { get; set; }
    public long TransferLimit { get; set; }
    public long UploadLimit { get; set; }
    public long DownloadLimit { get; set; }
    public int FileConflictPolicy { get; set; }
    public int FolderConflictPolicy { get; set; }
    public int AutoRetries { get; set; }
    public int MaxTransfers { get; set; }
    public int DefaultsVersion { get; set; }

    /// <summary>
    /// Returns false without touching anything once DefaultsVersion is 1 or higher. Otherwise it
    /// rewrites two values and stamps DefaultsVersion to 1. Example: a fresh instance
    /// (FolderConflictPolicy 0, MaxTransfers 0) ends with FolderConflictPolicy 1 and MaxTransfers
    /// 0, and a second call returns false.
    /// </summary>
    public static bool UpgradeDefaults(AppSettings s)
    {
        if (s.DefaultsVersion >= 1)
        {
            return false;
        }

        // Only these specific old values are remapped; a non-zero policy or a MaxTransfers other
        // than 2 is left as the user set it.
        if (s.FolderConflictPolicy == 0)
        {
            s.FolderConflictPolicy = 1;
        }
        if (s.MaxTransfers == 2)
        {
            s.MaxTransfers = 0;
        }

        // Stamping the version stops later calls from overwriting values the user changes after
        // the migration.
        s.DefaultsVersion = 1;
        return true;
    }
    public List<string> SelectPatterns { get; set; } = [];
    public bool SelectPatternFolders { get; set; }
    public int PackLevel { get; set; } = 5;
    public bool ArchivesAsFolders { get; set; } = true;
    public string ExternalTerminal { get; set; } = "";
    public string CompareTool { get; set; } = "";
    public string DefaultSort { get; set; } = "Name";
    public bool ResumeCopies { get; set; }
    public bool UploadNfcNames { get; set; } = true;
    public bool ConfirmDragDrop { get; set; } = true;
    public int FolderSizeMode { get; set; }
    public Dictionary<string, string> FtpEncodings { get; set; } = new();
    public Dictionary<string, string> TerminalOnServer { get; set; } = new();
    public int ActiveBorderWidth { get; set; } = 4;
    public bool ActiveBorderFrame { get; set; } = true;
    public string ActiveBorderColor { get; set; } = "";
    public bool FollowSystemTheme { get; set; }
    public bool CrtEffect { get; set; }
    public List<string> HiddenColumns { get; set; } = [];
    public List<string> ColumnOrder { get; set; } = [];
    /// <summary>
    /// Only Name, Size and Date have default widths; any other column key is absent until something
    /// stores it.
    /// </summary>
    public Dictionary<string, double> ColumnWidths { get; set; } = new()
    {
        ["Name"] = 0.4,
        ["Size"] = 0.12,
        ["Date"] = 0.28
    };
    public List<string> SidebarHidden { get; set; } = [];
    public bool ShowHidden { get; set; }
    public bool SidebarVisible { get; set; } = true;
    public bool MenuBarVisible { get; set; } = true;
    public double SidebarWidth { get; set; } = 180;
    public bool PreviewVisible { get; set; }
    public double PreviewWidth { get; set; } = 360;
    public bool TerminalVisible { get; set; }
    public double TerminalHeight { get; set; } = 180;
    public string Keymap { get; set; } = "Captain's Deck";
    public string Editor { get; set; } = "";
    public string EditorsByExtension { get; set; } = "";
    public bool RestoreSession { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    public bool ConfirmCopy { get; set; }
    public bool ConfirmMove { get; set; }
    /// <summary>
    /// Nullable, so "never set" stays distinguishable from an explicit false.
    /// </summary>
    public bool? ConfirmCopyMove { get; set; }
    public bool ClickActivatesPane { get; set; } = true;
    public bool RightClickSelects { get; set; } = true;
    public bool TypeToJump { get; set; } = true;
    public bool StackedPanes { get; set; }
    public string ListFont { get; set; } = "";
    public string TerminalFont { get; set; } = "";
    public bool TerminalCursorBlink { get; set; } = true;
    public int CrtIntensity { get; set; } = 60;
    public bool CrtGlow { get; set; } = true;
    public bool CrtFlicker { get; set; }
    public bool DosResolution { get; set; }
    public List<string> SidebarOrder { get; set; } = [];
    public bool PerfOverlay { get; set; }
    public bool AllowAdmin { get; set; }
    public bool WarnExtensionChange { get; set; } = true;
    public int FolderPlacement { get; set; }
    public string LeftStartFolder { get; set; } = "";
    public string RightStartFolder { get; set; } = "";
    public bool CheckForUpdates { get; set; } = true;
    public bool ShowTips { get; set; } = true;
    public int TipIndex { get; set; }
    public bool TourShown { get; set; }
    public bool TerminalSyncsPath { get; set; }
    public string TerminalShell { get; set; } = "";
    public string TerminalScheme { get; set; } = "";
    public int TerminalFontSize { get; set; } = 13;
    public string TerminalCursor { get; set; } = "Block";
    public List<Bookmark> Bookmarks { get; set; } = [];
    public List<FtpBookmark> FtpBookmarks { get; set; } = [];
    public List<NetworkDrive> NetworkDrives { get; set; } = [];
    public List<string> RecentFolders { get; set; } = [];
    public List<string> RecentServers { get; set; } = [];
    public List<SavedConnection> SavedConnections { get; set; } = [];
    public bool AutoSaveConnections { get; set; }
    public List<SavedSearch> SavedSearches { get; set; } = [];
    public List<ImportedScheme> ImportedTerminalSchemes { get; set; } = [];
    public List<ExternalTool> ExternalTools { get; set; } = [];
    public Dictionary<string, string> CustomKeys { get; set; } = new();
    public List<string> RemovedKeys { get; set; } = [];
    public List<Workspace> Workspaces { get; set; } = [];
    public List<Synclet> Synclets { get; set; } = [];
    public List<string> Dropstack { get; set; } = [];
    public bool RememberFolderSort { get; set; }
    public List<string> EnabledPlugins { get; set; } = [];
    public Dictionary<string, List<string>> PluginGrants { get; set; } = new();
    public bool PluginShellEnabled { get; set; }
    public Dictionary<string, string> FolderSorts { get; set; } = new();
    public HashSet<string> IconFolders { get; set; } = new();
    public Dictionary<string, bool> FolderHidden { get; set; } = new();
    /// <summary>
    /// Null here is distinct from an empty tab list.
    /// </summary>
    public List<string>? LeftTabs { get; set; }
    public List<string>? RightTabs { get; set; }
    public int LeftActiveTab { get; set; }
    public int RightActiveTab { get; set; }
    public bool RightPaneActive { get; set; }
    public int LeftViewMode { get; set; }
    public int RightViewMode { get; set; }
    public int[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }
    /// <summary>
    /// Case-insensitive ordinal match after trimming one trailing separator, so "C:\Foo\" equals
    /// "c:\foo".
    /// </summary>
    static bool SamePath(string a, string b) => string.Equals(Normalize(a), Normalize(b), System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The length check keeps drive roots such as "C:\" (3 characters) intact; only a single
    /// trailing slash or backslash is removed, so "C:\Foo\" becomes "C:\Foo".
    /// </summary>
    static string Normalize(string p) => p.Length > 3 && (p.EndsWith('\\') || p.EndsWith('/')) ? p[..^1] : p;
    /// <summary>
    /// A blank or whitespace name falls back to DefaultBookmarkName, otherwise it is trimmed. The
    /// result is the index of the bookmark that now holds this path.
    /// </summary>
    public int AddBookmark(string path, string? name = null)
    {
        name = string.IsNullOrWhiteSpace(name) ? DefaultBookmarkName(path) : name.Trim();
        int i = Bookmarks.FindIndex(b => SamePath(b.Path, path));
        // For an existing path only the name is replaced; the stored path spelling and list
        // position are kept.
        if (i >= 0)
        {
            Bookmarks[i] = Bookmarks[i] with { Name = name };
            return i;
        }
        Bookmarks.Add(new(name, path));
        return Bookmarks.Count - 1;
    }
    public bool IsBookmarked(string path) => Bookmarks.Exists(b => SamePath(b.Path, path));
    /// <summary>
    /// Removes every matching entry, not just the first, and reports whether any were removed.
    /// </summary>
    public bool RemoveBookmark(string path) => Bookmarks.RemoveAll(b => SamePath(b.Path, path)) > 0;
    /// <summary>
    /// An out-of-range source index is ignored silently, which also keeps an empty list from
    /// reaching Clamp with a max of -1.
    /// </summary>
    public void MoveBookmark(int from, int to)
    {
        if (from < 0 || from >= Bookmarks.Count)
        {
            return;
        }

        // Clamping uses the count before removal; after RemoveAt the insert index is at most the
        // new count, so it is still valid. Example: with 3 bookmarks, MoveBookmark(0, 99) clamps
        // to 2 and the first item ends last.
        to = System.Math.Clamp(to, 0, Bookmarks.Count - 1);
        var item = Bookmarks[from];
        Bookmarks.RemoveAt(from);
        Bookmarks.Insert(to, item);
    }
    /// <summary>
    /// Takes the last segment after dropping a trailing separator, so "D:/Music/" gives "Music".
    /// When there is no segment, as for "/", it returns the normalized path itself.
    /// </summary>
    public static string DefaultBookmarkName(string path)
    {
        string n = Normalize(path);
        string leaf = Path.GetFileName(n);
        return string.IsNullOrEmpty(leaf) ? n : leaf;
    }

    public void PushRecent(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith("::", System.StringComparison.Ordinal) || path.StartsWith("synthetic://", System.StringComparison.Ordinal))
        {
            return;
        }
        // An equivalent older entry is dropped, so revisiting moves the folder to the front and
        // stores the new spelling.
        RecentFolders.RemoveAll(p => SamePath(p, path));
        RecentFolders.Insert(0, path);
        // Trimming happens only when the list exceeds the cap. For example, pushing a new path
        // onto 30 entries drops the oldest.
        if (RecentFolders.Count > MaxRecent) RecentFolders.RemoveRange(MaxRecent, RecentFolders.Count - MaxRecent);
    }
}
