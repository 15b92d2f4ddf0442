/*
 * Defines plugin permission names as compile-time string constants, so code can refer to each by
 * member instead of repeating the literal key.
 */
namespace CaptainsDeck.Plugins;

public static class Permission
{
    /// <summary>
    /// The three file-system permissions share the dotted "fileSystem." prefix; every other key is
    /// a single undotted word.
    /// </summary>
    public const string FileSystemRead = "fileSystem.read";
    public const string FileSystemWrite = "fileSystem.write";
    public const string FileSystemWatch = "fileSystem.watch";
    public const string ContextMenu = "contextMenu";
    public const string Notifications = "notifications";
    public const string StatusBar = "statusBar";
    public const string Dialogs = "dialogs";
    public const string Clipboard = "clipboard";
    public const string Network = "network";
    public const string Shell = "shell";
    public const string Providers = "providers";
    public const string Settings = "settings";
}
