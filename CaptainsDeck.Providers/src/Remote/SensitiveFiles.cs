/*
 * Flags a local path as sensitive by checking its file name first, then whether any folder on its
 * absolute path matches a listed credential folder.
 */
namespace CaptainsDeck.Providers.Remote;

// Conservative denylist of credential/key material a user should almost never
// upload by accident.
public static class SensitiveFiles
{
    static readonly string[] Extensions =
    [
        ".pem", ".key", ".p12", ".pfx", ".ppk", ".jks", ".keystore", ".kdbx", ".ovpn",
    ];

    static readonly string[] Folders = [".ssh", ".aws", ".kube", ".docker", ".gnupg", ".azure", @".config\gcloud"];

    public static bool IsSensitive(string localPath)
    {
        string name = Path.GetFileName(localPath);
        // Name checks ignore case, so ID_RSA.PUB matches through the id_ prefix.
        if (name.StartsWith("id_", StringComparison.OrdinalIgnoreCase)
            || name.Equals(".netrc", StringComparison.OrdinalIgnoreCase)
            || name.Equals(".env", StringComparison.OrdinalIgnoreCase)
            || name.Equals("credentials", StringComparison.OrdinalIgnoreCase)
            || Extensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            return true;

        string full = "\\" + Path.GetFullPath(localPath).Replace('/', '\\') + "\\";
        return Folders.Any(f => full.Contains("\\" + f + "\\", StringComparison.OrdinalIgnoreCase));
    }
}
