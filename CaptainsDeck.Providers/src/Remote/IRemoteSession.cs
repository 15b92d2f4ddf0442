namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// The host key wasn't one we already know, or it changed from the one we remembered.
/// Return true to accept and remember it. Return false to decline, and the connection comes down.
/// </summary>
public delegate bool HostKeyPrompt(RemoteEndpoint endpoint, string fingerprint, string? previousFingerprint);
