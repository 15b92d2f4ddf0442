namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// The Pro parts of the edition — server connections, retro themes, plugins
/// and more — and their names as shown to the customer.
/// </summary>
public static class ProFeatures
{
    /// <summary>Tabs per pane in the free edition.</summary>
    public const int FreeTabsPerPane = 2;

    public static string Name(ProFeature f) => f switch
    {
        ProFeature.Servers => "Server connections (SFTP, FTP, WebDAV, S3…)",
        ProFeature.Archives => "7z, RAR and TAR archives",
        ProFeature.Terminal => "The terminal",
        ProFeature.BatchRename => "Batch rename",
        ProFeature.Git => "Git",
        ProFeature.RetroThemes => "The Norton Commander and Midnight Commander themes",
        ProFeature.CustomThemes => "Your own themes",
        ProFeature.CustomShortcuts => "Your own keyboard shortcuts",
        ProFeature.CompareFiles => "Comparing files side by side",
        ProFeature.Plugins => "Plugins",
        ProFeature.AdminMode => "Administrator mode",
        ProFeature.UnlimitedTabs => "More than two tabs per pane",
        ProFeature.ProcessViewer => "The process viewer",
        ProFeature.Workspaces => "Workspaces",
        ProFeature.FolderSync => "Synchronizing folders",
        ProFeature.DiskUsage => "Disk usage",
        ProFeature.ExternalTools => "External tools",
        _ => f.ToString()
    };
}
