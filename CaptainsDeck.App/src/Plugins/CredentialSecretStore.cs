/*
 * Stores, reads, lists and deletes named text secrets in the Windows Credential Manager through
 * the advapi32 credential functions. Every public method turns a caller's name into a target by
 * putting Prefix in front of it, and Keys strips Prefix off again, so its results can be passed
 * straight back to Get or Remove. Native buffers returned by CredRead and CredEnumerate belong to
 * Windows and are always released with CredFree after their data is copied out. A missing
 * credential is reported as null or ignored, while other Win32 failures become IOExceptions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CaptainsDeck.App.Plugins;

/// <summary>
/// Secrets in the Windows Credential Manager, as generic credentials of the signed-in user, so they
/// are encrypted by Windows and never written into the app's own files. Each name is stored under
/// <c>CaptainsDeck:</c> plus the name.
/// </summary>
public sealed class CredentialSecretStore : ISecretStore
{
    private const string Prefix = "CaptainsDeck:";
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;
    /// <summary>
    /// Get and Remove treat this error code as a missing secret rather than as a failure.
    /// </summary>
    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// The field order and types must match the native credential structure, because it is
    /// marshalled both ways.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string? filter, int flags, out int count, out nint credentials);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    public string? Get(string name)
    {
        if (!CredRead(Prefix + name, CRED_TYPE_GENERIC, 0, out var handle))
        {
            // The error code is read right after the failed call, before any other interop call
            // can overwrite it.
            var error = Marshal.GetLastWin32Error();
            if (error == ERROR_NOT_FOUND) return null;
            throw new IOException("The saved secret couldn't be read.", new Win32Exception(error));
        }
        try
        {
            // PtrToStructure copies the native data, so CredFree in finally can release it. The
            // blob size is in bytes, and halving it gives the character count: "abc" is stored as
            // 6 bytes and reads back as 3 characters.
            var c = Marshal.PtrToStructure<Credential>(handle);
            // The blob is the UTF-16 text Set wrote.
            return c.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
        }
        finally { CredFree(handle); }
    }

    public void Set(string name, string value)
    {
        var bytes = Encoding.Unicode.GetBytes(value);
        // Allocating at least one byte gives an empty value a valid buffer, while
        // CredentialBlobSize stays 0.
        var blob = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var c = new Credential
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Prefix + name,
                CredentialBlob = blob,
                CredentialBlobSize = bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = Environment.UserName,
            };
            if (!CredWrite(ref c, 0))
                throw new IOException("The secret couldn't be saved.", new Win32Exception(Marshal.GetLastWin32Error()));
        }
        finally
        {
            // The plain text doesn't stay behind in unmanaged memory.
            Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);
            Marshal.FreeHGlobal(blob);
        }
    }

    public void Remove(string name)
    {
        // Deleting a name that isn't stored does nothing.
        if (CredDelete(Prefix + name, CRED_TYPE_GENERIC, 0)) return;
        var error = Marshal.GetLastWin32Error();
        if (error != ERROR_NOT_FOUND)
            throw new IOException("The saved secret couldn't be removed.", new Win32Exception(error));
    }

    public IEnumerable<string> Keys(string prefix)
    {
        var names = new List<string>();
        // The trailing * makes the filter a prefix match. Any enumeration failure, including no
        // matches, yields an empty list.
        if (!CredEnumerate(Prefix + prefix + "*", 0, out var count, out var list)) return names;
        try
        {
            for (var i = 0; i < count; i++)
            {
                // The result is an array of pointers, so entry i is read at offset i times the
                // pointer size.
                var c = Marshal.PtrToStructure<Credential>(Marshal.ReadIntPtr(list, i * nint.Size));
                // Only generic credentials whose target starts with the exact prefix, compared
                // ordinally, are kept.
                if (c.Type == CRED_TYPE_GENERIC && c.TargetName.StartsWith(Prefix + prefix, StringComparison.Ordinal))
                    names.Add(c.TargetName[Prefix.Length..]);
            }
        }
        finally { CredFree(list); }
        return names;
    }
}
