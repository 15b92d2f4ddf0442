using System.Collections.Concurrent;
using CaptainsDeck.Core.Models;
using CaptainsDeck.Core.Vfs;

namespace CaptainsDeck.Providers.Archives;

/// <summary>Entry name + metadata, as read from a backend's central directory / headers.</summary>
public readonly record struct ArchiveEntryInfo(string FullName, bool IsDirectory, long Size,
    DateTime ModifiedUtc, bool Hidden = false, bool Encrypted = false);
