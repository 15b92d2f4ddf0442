/*
 * Reads the user's OpenSSH config with a small line parser and turns it into the key files,
 * settings and host aliases offered to a server. ConfigValues does the core work: it walks the
 * config line by line, tracks whether the current Host block applies to the host, and collects
 * every value of one keyword. ConfigValue, ConfigIdentityFiles and ConfigHosts are built on it.
 * CandidateFiles merges the config's IdentityFile entries with the default key names. LoadFile and
 * Load open the files, first without and then with the passphrase.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace CaptainsDeck.Providers.Remote;

/// Which key files are worth offering a host, in the order OpenSSH would try them: the
/// host's own config first, then the three the default config would reach.
public static class SshKeys
{
    /// <summary>
    /// The config file and default key paths are rebuilt from this on every call, so changing it
    /// takes effect at once.
    /// </summary>
    public static string SshDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    public static List<string> CandidateFiles(string host)
    {
        // Config entries come first, then the defaults. Duplicates are dropped case-insensitively,
        // so a file named in both keeps its config position, and only files that exist survive.
        List<string> files = [];
        foreach (var f in ConfigIdentityFiles(host))
            if (!files.Contains(f, StringComparer.OrdinalIgnoreCase)) files.Add(f);
        foreach (var name in new[] { "id_ed25519", "id_ecdsa", "id_rsa" })
        {
            var f = Path.Combine(SshDir, name);
            if (!files.Contains(f, StringComparer.OrdinalIgnoreCase)) files.Add(f);
        }
        return files.Where(File.Exists).ToList();
    }

    /// <summary>
    /// Example: ~/.ssh/work becomes the profile folder plus /.ssh/work, with slashes turned into
    /// the platform separator, and is then made absolute.
    /// </summary>
    public static List<string> ConfigIdentityFiles(string host, string? configText = null) =>
        ConfigValues(host, "IdentityFile", configText).Select(value => Path.GetFullPath(
            (value.StartsWith('~') ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + value[1..] : value)
                .Replace('/', Path.DirectorySeparatorChar))).ToList();

    /// <summary>
    /// Only the first value counts, in line with OpenSSH, where the first value obtained for a
    /// keyword wins.
    /// </summary>
    public static string? ConfigValue(string? host, string key, string? configText = null) =>
        ConfigValues(host!, key, configText).FirstOrDefault();

    public static List<string> ConfigValues(string host, string wanted, string? configText = null)
    {
        List<string> result = [];
        string? text = configText;
        // A missing or unreadable config gives an empty list instead of an error.
        if (text is null) { var p = Path.Combine(SshDir, "config"); try { if (!File.Exists(p)) return result; text = File.ReadAllText(p); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return result; } }
        bool applies = true; // leading and global directives
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // The keyword ends at the first space, tab or =, so "Key value", "Key=value" and "Key
            // = value" all split the same way.
            int cut = line.IndexOfAny([' ', '\t', '=']);
            if (cut < 0) continue;
            // Example: IdentityFile = "~/k" gives the key IdentityFile and the value ~/k once the
            // leading = and the quotes are stripped.
            string key = line[..cut].Trim(), value = line[(cut + 1)..].Trim().TrimStart('=').Trim().Trim('"');
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                // A Host block applies when one of its patterns matches the host and
                // none of its negated ones do; Match blocks are skipped.
                var patterns = value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // MatchesSimpleExpression handles the * and ? wildcards and ignores case. Example:
                // Host *.lab !db.lab applies to web.lab but not to db.lab.
                bool matched = patterns.Where(p => !p.StartsWith('!')).Any(p => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, host, true));
                bool negated = patterns.Where(p => p.StartsWith('!')).Any(p => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p[1..], host, true));
                applies = matched && !negated;
            }
            else if (key.Equals("Match", StringComparison.OrdinalIgnoreCase)) applies = false;
            else if (applies && key.Equals(wanted, StringComparison.OrdinalIgnoreCase)) result.Add(value);
        }
        return result;
    }

    public static string ExpandPath(string path)
    {
        string p = path.Trim().Trim('"');
        if (p.StartsWith('~')) p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p[1..];
        return Path.GetFullPath(p.Replace('/', Path.DirectorySeparatorChar));
    }

    /// Every literal host alias the user's config names, with its host name and whether
    /// it jumps through another host.
    public static List<(string Alias, string? HostName, bool Jumps)> ConfigHosts(string? configText = null)
    {
        var result = new List<(string Alias, string? HostName, bool Jumps)>();
        string? text = configText;
        if (text is null) { var p = Path.Combine(SshDir, "config"); try { if (!File.Exists(p)) return result; text = File.ReadAllText(p); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return result; } }
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Both prefixes are five characters long, so line[5..] is the pattern list either way.
            if (!line.StartsWith("Host ", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("Host\t", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var alias in line[5..].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (alias.IndexOfAny(['*', '?', '!']) >= 0) continue; // patterns, not names
                // The first occurrence of an alias is kept, and later repeats are skipped
                // case-insensitively.
                if (result.Any(r => r.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))) continue;
                // Each alias is resolved through the same block rules as a connection, so wildcard
                // and global entries also feed its HostName and ProxyJump.
                string? jump = ConfigValue(alias, "ProxyJump", text);
                result.Add((alias, ConfigValue(alias, "HostName", text),
                    jump is not null && !jump.Equals("none", StringComparison.OrdinalIgnoreCase)));
            }
        }
        return result;
    }

    public static IPrivateKeySource? LoadFile(string file, string passphrase, out string? problem)
    {
        problem = null;
        string path = ExpandPath(file);
        if (!File.Exists(path)) { problem = "The key file " + path + " isn't there."; return null; }
        // Any listed failure of the plain attempt, not only a missing passphrase, leads on to the
        // passphrase attempt, or to the passphrase message when none was typed.
        try { return new PrivateKeyFile(path); }
        catch (Exception ex) when (ex is SshPassPhraseNullOrEmptyException or SshException or InvalidOperationException or ArgumentException or IOException or NotSupportedException)
        {
            if (passphrase.Length == 0)
            { problem = "The key " + Path.GetFileName(path) + " has a passphrase: type it in the Password field."; return null; }
        }
        try { return new PrivateKeyFile(path, passphrase); }
        catch (Exception ex2) when (ex2 is SshException or InvalidOperationException or ArgumentException or IOException or NotSupportedException or System.Security.Cryptography.CryptographicException)
        { problem = "The key " + Path.GetFileName(path) + " couldn't be opened: " + ex2.Message; return null; }
    }

    public static List<IPrivateKeySource> Load(string host, string passphrase)
    {
        List<IPrivateKeySource> keys = [];
        // Unlike LoadFile, failures here are silent: a file that opens neither way is left out,
        // and without a passphrase every protected key is skipped.
        foreach (var file in CandidateFiles(host))
        {
            try { keys.Add(new PrivateKeyFile(file)); continue; }
            catch (Exception ex) when (ex is SshPassPhraseNullOrEmptyException or SshException or InvalidOperationException or ArgumentException or IOException or NotSupportedException)
            { /* passphrase-protected, or a format SSH.NET declines: try the passphrase */ }
            if (passphrase.Length == 0) continue;
            try { keys.Add(new PrivateKeyFile(file, passphrase)); }
            catch (Exception ex) when (ex is SshException or InvalidOperationException or ArgumentException or IOException or NotSupportedException or System.Security.Cryptography.CryptographicException) { }
        }
        return keys;
    }
}
