namespace CaptainsDeck.Core.Rename;

/// <summary>Case handling for the rename tool.</summary>
public enum RenameCase { Unchanged, Lower, Upper, Title }
