/*
 * Checks a server's host key against OpenSSH known_hosts text and returns a verdict. Check turns
 * each non-empty host name into the form known_hosts stores: the lowercased name on port 22,
 * "[name]:port" on any other port. It then scans the lines, lets HostMatches decide whether a
 * line's host field covers any of those forms, and compares that line's key bytes with the offered
 * key. A matching @revoked line ends the scan with Revoked. A matching key on an unmarked line
 * gives Trusted. If no line trusts the key but an unmarked line for the host holds a different
 * key, the first such key's SHA256 fingerprint goes into the thread-static LastKnownFingerprint
 * and the answer is Mismatch.
 */
using System.IO;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// OpenSSH's host-key memory: hashed and plain host names, [host]:port form, wildcard and
/// negated patterns, @revoked; @cert-authority lines are skipped.
/// </summary>
public static class OpenSshKnownHosts
{
    /// <summary>The fingerprint behind the last Mismatch verdict, or null after any other answer.</summary>
    [ThreadStatic] public static string? LastKnownFingerprint;

    /// <summary>Where OpenSSH writes new entries.</summary>
    public static string DefaultPath => Path.Combine(SshKeys.SshDir, "known_hosts");

    public enum Verdict { Unknown, Trusted, Revoked, Mismatch }

    /// <remarks>fileText is a seam for tests; null reads DefaultPath.</remarks>
    public static Verdict Check(IEnumerable<string> hostNames, int port,
                                byte[] hostKey, string? fileText = null)
    {
        if (fileText is null)
        {
            try { if (!File.Exists(DefaultPath)) return Verdict.Unknown; fileText = File.ReadAllText(DefaultPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Verdict.Unknown; }
        }
        LastKnownFingerprint = null;
        string? expected = null;
        // For example, "Example.com" on port 2222 becomes "[example.com]:2222", and on port 22 it
        // becomes "example.com".
        List<string> namesForms = hostNames.Where(n => n.Length > 0)
                                           .Select(n => port == 22 ? n.ToLowerInvariant() : $"[{n.ToLowerInvariant()}]:{port}")
                                           .Distinct().ToList();
        var verdict = Verdict.Unknown;
        foreach (string raw in fileText.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            string? marker = null;
            if (parts[0].StartsWith('@')) { marker = parts[0]; parts = parts[1..]; }
            // A usable line needs a host field, a key type and a base64 key once any marker is
            // removed.
            if (parts.Length < 3 || marker == "@cert-authority") continue;
            byte[] key;
            try { key = Convert.FromBase64String(parts[2]); }
            catch (FormatException) { continue; }
            if (!namesForms.Any(n => HostMatches(parts[0], n)))
                continue;
            // Only unmarked lines record a fingerprint, and ??= keeps the first one found.
            if (!key.AsSpan().SequenceEqual(hostKey))
            { if (marker is null) expected ??= "SHA256:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(key)).TrimEnd('='); continue; }
            // Revocation wins even if an earlier line already trusted this key.
            if (marker == "@revoked") return Verdict.Revoked;
            verdict = Verdict.Trusted;
        }
        // Mismatch is reported only when no line trusted the key.
        if (verdict == Verdict.Unknown && expected is not null) { LastKnownFingerprint = expected; return Verdict.Mismatch; }
        return verdict;
    }

    /// <summary>Whether a known_hosts host field (hashed, or a comma list of patterns) covers name.</summary>
    internal static bool HostMatches(string field, string name)
    {
        if (field.StartsWith("|1|", StringComparison.Ordinal))
        {
            // Hashed (HashKnownHosts=yes): |1|salt|hmac
            string[] fields = field.Split('|');
            // Splitting "|1|salt|hmac" on '|' yields an empty first part, so a valid field has
            // exactly four parts.
            if (fields.Length != 4) return false;
            try
            {
                using var h = new System.Security.Cryptography.HMACSHA1(Convert.FromBase64String(fields[2]));
                // The name form is hashed with HMAC-SHA1, keyed by the decoded salt, and compared
                // as base64 text.
                return Convert.ToBase64String(h.ComputeHash(System.Text.Encoding.ASCII.GetBytes(name))) == fields[3];
            }
            catch (FormatException) { return false; }
        }
        bool hit = false;
        foreach (string p in field.Split(','))
        {
            bool neg = p.StartsWith('!');
            string pat = (neg ? p[1..] : p).ToLowerInvariant();
            // Patterns may use * and ? wildcards.
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pat.AsSpan(), name.AsSpan()))
            {
                if (neg) return false;   // negation wins regardless of order
                hit = true;
            }
        }
        return hit;
    }
}
