namespace CaptainsDeck.Core.Settings;

/// <summary>
/// Visibility map for named views in the shell. Keys are template ids (e.g., "terminal", "worktree"); values are true when the view should render.
/// </summary>
public sealed class ViewVisibility
{
	/// <summary>
	/// Visible defaults for shipping templates.
	/// </summary>
	public static ViewVisibility CreateDefault() => new()
	{
		Visible = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
		{
			["terminal"] = true,
			["worktree"] = true,
		},
	};

	/// <summary>
	/// Keys compare ignoring case, so "Terminal" and "terminal" address one entry, and writing
	/// either overwrites the other.
	/// </summary>
	public Dictionary<string, bool> Visible { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
