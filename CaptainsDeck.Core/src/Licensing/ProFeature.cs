/*
 * Declares ProFeature, seventeen values numbered from zero, so reordering them changes their
 * underlying numbers.
 */
namespace CaptainsDeck.Core.Licensing;

/// <summary>One feature Free does not include.</summary>
public enum ProFeature
{
    Servers, Archives, Terminal, BatchRename, Git, RetroThemes, CustomThemes,
    CustomShortcuts, CompareFiles, Plugins, AdminMode, UnlimitedTabs,
    ProcessViewer, Workspaces, FolderSync, DiskUsage, ExternalTools,
}
