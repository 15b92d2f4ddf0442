using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Core.Diagnostics;

/// <summary>
/// Scrubs identifying material from text before it goes into a bug report — user paths, the
/// account name, server endpoints, e-mail addresses, and credential assignments.
/// Best-effort: a support aid, not a privacy guarantee.
/// </summary>
public static partial class Redactor
{
    /// <summary>
    /// Masks the current user's profile path, home dir of any user, the account name, servers,
    /// hostnames, e-mail addresses, and things that look like credential assignments.
    /// Local hosts (localhost, 127.0.0.1) pass through unchanged — they aren't identifying and
    /// they're often exactly what a maintainer needs to see.
    /// </summary>
    public static string Redact(string text, string userProfile, string userName)
    {
        // Profiles of three characters or fewer are skipped, so a value like a drive root can't
        // blank every path.
        if (userProfile.Length > 3)
        {
            // This runs before the generic Users pattern, so the profile becomes %USERPROFILE%
            // rather than a masked user folder.
            text = text.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            string fwd = userProfile.Replace('\\', '/');
            text = text.Replace(fwd, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        // "C:\Users\name\file" becomes "C:\Users\…\file"; the drive letter and separators are
        // kept.
        text = UsersFolder().Replace(text, "$1$2…");
        text = UnixHome().Replace(text, "$1…");
        // Servers and UNC hosts are tagged before the account-name pass.
        text = ServerAddress().Replace(text, m => m.Groups[1].Value +
            (m.Groups[2].Success ? "…@" : "") + Tag(m.Groups[3].Value));
        text = UncHost().Replace(text, m => "\\\\" + Tag(m.Groups[1].Value) + "\\");
        // This runs after ServerAddress, so the user part of a URL is already masked.
        text = Email().Replace(text, "…@…");
        text = AwsKey().Replace(text, "AKIA…");
        text = Secret().Replace(text, "$1=…");
        // Names under three characters are skipped. The lookarounds stop a match inside a longer
        // word or hyphenated token.
        if (userName.Length >= 3)
            text = Regex.Replace(text, @"(?<![-\p{L}\p{N}])" + Regex.Escape(userName) +
                @"(?![-\p{L}\p{N}])", "<user>", RegexOptions.IgnoreCase);
        return text;
    }

    /// <summary>
    /// Keeps local hosts as-is, and replaces anything else with a short stable pseudonym — the
    /// same host maps to the same tag in every report, so a user correlating two outputs can
    /// tell they're the same server without the name itself appearing.
    /// </summary>
    private static string Tag(string host)
    {
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1")
            return host;
        // Lowercasing makes case variants of a host share one tag.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(host.ToLowerInvariant()));
        // Four hex characters give 65,536 possible tags, so distinct hosts can share one.
        return "host-" + Convert.ToHexStringLower(hash)[..4];
    }

    [GeneratedRegex(@"([A-Za-z]:)([\\/]Users[\\/])[^\\/""'\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex UsersFolder();

    [GeneratedRegex(@"(/(?:home|Users)/)[^/\s""']+")]
    private static partial Regex UnixHome();

    /// <summary>
    /// The host group stops at ':', so a port stays visible after the tag.
    /// </summary>
    [GeneratedRegex(@"((?:sftp|ftps?|webdavs?|s3(?:\+http)?|smb|https?)://)([^@\s/]+@)?([^\s/:@\]]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ServerAddress();

    // The host of a bare UNC path.
    [GeneratedRegex(@"\\\\([^\\\s""']+)\\")]
    private static partial Regex UncHost();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    [GeneratedRegex(@"\b(?:AKIA|ASIA)[A-Z0-9]{12,}\b")]
    private static partial Regex AwsKey();

    /// <summary>
    /// The key name is kept and the value is masked up to the next whitespace.
    /// </summary>
    [GeneratedRegex(@"\b(password|passwd|pwd|secret|token|apikey|api_key)\s*[=:]\s*\S+", RegexOptions.IgnoreCase)]
    private static partial Regex Secret();
}
