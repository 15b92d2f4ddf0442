/*
 * Declares a source-generated System.Text.Json context for AppSettings, along with the settings
 * type itself, a flat set of public get/set properties with no initializers or logic. The context
 * writes indented JSON with camelCase names, so RowSpacing is written as "rowSpacing". It leaves
 * out properties that are null when writing, and on reading it skips comments and accepts trailing
 * commas.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaptainsDeck.Core.Settings;

// AOT-safe serializer context.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class SettingsJsonContext : JsonSerializerContext;

/// <summary>
/// User preferences, persisted as JSON through <see cref="SettingsJsonContext"/>.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Value-type properties like this int start at 0. Only nulls are skipped on write, so they are
    /// always written, even when 0 or false.
    /// </summary>
    public int RowSpacing { get; set; }

    public bool TerminalSshOnServerTabs { get; set; }

    public bool TerminalPerTab { get; set; }

    public bool TerminalOpen { get; set; }

    public bool StrictHostKeys { get; set; }

    public bool RetroSounds { get; set; }

    /// <summary>
    /// Stored as a long, so values beyond int range survive a round trip through the JSON.
    /// </summary>
    public long TransferLimit { get; set; }

    public long UploadLimit { get; set; }

    public long DownloadLimit { get; set; }

    /// <summary>
    /// A plain int rather than an enum, so it is written as a bare number and any integer is
    /// accepted on read.
    /// </summary>
    public int FileConflictPolicy { get; set; }

    public int FolderConflictPolicy { get; set; }

    public int AutoRetries { get; set; }

    public int MaxTransfers { get; set; }

    public int DefaultsVersion { get; set; }

    /// <summary>
    /// Collections and strings have no initializer, so they are null on a new instance or when the
    /// JSON omits them, and callers must check before use. While null they are left out of the
    /// written JSON.
    /// </summary>
    public List<string> SelectPatterns { get; set; }

    public bool SelectPatternFolders { get; set; }

    public int PackLevel { get; set; }

    public bool ArchivesAsFolders { get; set; }

    public string ExternalTerminal { get; set; }

    public string CompareTool { get; set; }

    public string DefaultSort { get; set; }

    public bool ResumeCopies { get; set; }

    public bool UploadNfcNames { get; set; }

    public bool ConfirmDragDrop { get; set; }

    public int FolderSizeMode { get; set; }

    /// <summary>
    /// The camelCase policy renames properties only, not dictionary keys, so these keys are written
    /// exactly as stored.
    /// </summary>
    public Dictionary<string, string> FtpEncodings { get; set; }

    public Dictionary<string, string> TerminalOnServer { get; set; }

    public int ActiveBorderWidth { get; set; }

    public bool ActiveBorderFrame { get; set; }

    public string ActiveBorderColor { get; set; }

    public bool FollowSystemTheme { get; set; }

    public bool CrtEffect { get; set; }

    public List<string> HiddenColumns { get; set; }

    public List<string> ColumnOrder { get; set; }

    public Dictionary<string, double> ColumnWidths { get; set; }

    public List<string> SidebarHidden { get; set; }

    public bool ShowHidden { get; set; }

    public bool SidebarVisible { get; set; }

    public bool MenuBarVisible { get; set; }

    public double SidebarWidth { get; set; }

    public bool PreviewVisible { get; set; }

    public double PreviewWidth { get; set; }

    public bool TerminalVisible { get; set; }

    public double TerminalHeight { get; set; }

    public string Keymap { get; set; }

    public string Editor { get; set; }

    public string EditorsByExtension { get; set; }

    /// <summary>
    /// A bool absent from the JSON stays false after reading, because the class sets no defaults.
    /// </summary>
    public bool RestoreSession { get; set; }

    public bool ConfirmDelete { get; set; }

    public bool ConfirmCopy { get; set; }

    public bool ConfirmMove { get; set; }
}
