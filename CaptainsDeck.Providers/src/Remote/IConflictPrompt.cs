namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// What to do when a drop would land where something already lives. Shared by every remote
/// protocol.
/// </summary>
public delegate (RemoteConflictAnswer Answer, string NewName) RemoteConflictAsk(
    string localFile, string remotePath, RemoteEntry existing, IReadOnlyCollection<string> namesThere);

/// <summary>
/// With Rename, the ask's NewName supplies the name, and namesThere shows the names already taken.
/// </summary>
public enum RemoteConflictAnswer { Replace, Skip, Rename }
