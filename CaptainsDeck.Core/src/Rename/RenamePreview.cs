namespace CaptainsDeck.Core.Rename;

/// <summary>One row of a rename plan. <see cref="Problem"/> says why the item is left alone.</summary>
public sealed record RenamePreview(RenameSource Source, string OldName, string NewName, string? Problem)
{
    /// <summary>True when applying the plan renames this item.</summary>
    public bool Changes => Problem == null && !string.Equals(OldName, NewName, StringComparison.Ordinal);
}
