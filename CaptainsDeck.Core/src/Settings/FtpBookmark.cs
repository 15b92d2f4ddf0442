namespace CaptainsDeck.Core.Settings;

/// <summary>A saved FTP place, by its address (ftp://user@host:port/folder).</summary>
public sealed record FtpBookmark(string Url);
