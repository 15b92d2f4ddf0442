namespace CaptainsDeck.Providers.Remote;

/// What the server wants to hear, read off its prompt: a 2FA code looks so much like a
/// password on screen that only the words betray which half the site is after.
public static class SshPrompts
{
    private static readonly string[] s_code =
    ["verification", "code", "token", "otp", "one-time", "one time", "2fa", "two-factor", "authenticator", "duo", "passcode", "pin"];

    /// <summary>
    /// Code words are checked first: "Duo passcode:" gives false, "Password:" gives true, and a
    /// prompt naming neither gives false.
    /// </summary>
    public static bool IsPassword(string prompt)
    {
        // A blank prompt is answered with the password.
        if (string.IsNullOrWhiteSpace(prompt)) return true;
        var p = prompt.ToLowerInvariant();
        if (s_code.Any(w => p.Contains(w, StringComparison.Ordinal))) return false;
        return p.Contains("password", StringComparison.Ordinal)
            || p.Contains("passphrase", StringComparison.Ordinal);
    }
}
