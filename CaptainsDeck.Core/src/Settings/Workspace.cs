namespace CaptainsDeck.Core.Settings;

/// <summary>
/// A named workspace: the tabs of the left and right panes, the active tab of each, and which pane is active.
/// </summary>
public sealed record Workspace(
	string Name,
	List<string> LeftTabs,
	List<string> RightTabs,
	int LeftActive,
	int RightActive,
	bool RightPaneActive);
