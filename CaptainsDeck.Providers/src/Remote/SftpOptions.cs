namespace CaptainsDeck.Providers.Remote;

// SSH options for an SFTP location — each piece falls back to the user's own ssh setup when
// empty, so "just sftp://somewhere" keeps working exactly as before.
public sealed record SftpOptions(string KeyFile, string Jump, string JumpKey)
{
    /// <summary>
    /// Whitespace-only values count as unset, and IsEmpty needs all three unset.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(KeyFile) && string.IsNullOrWhiteSpace(Jump) && string.IsNullOrWhiteSpace(JumpKey);
}
