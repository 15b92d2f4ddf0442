namespace CaptainsDeck.Core.Settings;

/// <summary>A network share mapped to a drive, by its drive name ("Z:").</summary>
public sealed record NetworkDrive(string DeviceId);
