using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Core.Licensing;

/// <summary>Pure rules of licensing — kept free of I/O so that they can be tested.</summary>
public static class LicenseRules
{
    private static readonly Regex s_key = new(@"\b[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\b",
        RegexOptions.CultureInvariant);
    private static readonly byte[] s_salt = Encoding.UTF8.GetBytes("captains-deck/windows/license/v1");

    /// <summary>
    /// What must hold for a licence to switch something on: this store, this
    /// product, the edition on sale, and the key is current — in that order, so that the
    /// first answer is the useful one. Null means that it does.
    /// <paramref name="meta"/> and <paramref name="key"/> are null when the License API answered in a
    /// shape we do not understand: an incomplete answer is no answer, and
    /// <c>NullReferenceException</c> halfway through the licence is worse than a sentence
    /// about it.
    /// </summary>
    public static string? Problem(LicenseConfig config, LicenseMeta? meta, LicenseKeyInfo? key, DateTime nowUtc)
    {
        // The order of checks sets which message the customer sees. A wrong store or product is
        // reported before the key's status.
        if (meta is null) return "The license server's answer was incomplete.";
        if (meta.StoreId != config.StoreId) return "This key is not from the Captain's Deck store.";
        if (meta.ProductId != config.ProductId) return "This key is for another product.";
        if (!config.VariantIds.Contains(meta.VariantId))
            return "This key is for another edition of Captain's Deck (a Mac license doesn't cover Windows; the Mac + Windows license does).";
        if (key is null) return "The license server's answer was incomplete.";
        // The comparison is ordinal and case-sensitive. Only "active" passes, not "Active".
        if (!string.Equals(key.Status, "active", StringComparison.Ordinal))
            return "This license is not active (status: " + key.Status + ").";
        // An expires_at without an offset is read as UTC. A value that doesn't parse is not
        // treated as expired.
        if (!string.IsNullOrEmpty(key.ExpiresAt)
            && DateTime.TryParse(key.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var expires)
            && expires < nowUtc)
            return "This license has expired.";
        // Usage equal to the limit passes: 3 of 3 is accepted, 4 of 3 is refused. A limit of 0
        // means no check.
        if (key.ActivationLimit > 0 && key.ActivationUsage > key.ActivationLimit)
            return $"This license is in use on too many devices ({key.ActivationUsage} of {key.ActivationLimit}).";
        return null;
    }

    /// <summary>Turns a License API error into a sentence for the customer.</summary>
    public static string Friendly(string? serverError)
    {
        var trimmed = serverError?.Trim() ?? "";
        if (trimmed.Length == 0) return "The license server refused this key.";
        // "not found" is checked before "activation limit", so a text containing both gets the
        // not-found sentence.
        if (trimmed.Contains("not found", StringComparison.OrdinalIgnoreCase))
            return "The license server doesn't know this key. Check it against your purchase e-mail (copy and paste is the safest).";
        if (trimmed.Contains("activation limit", StringComparison.OrdinalIgnoreCase))
            return "This key is already in use on as many PCs as it allows. Remove it from another PC first (Help → License there).";
        return trimmed; // The License API's own wording is clear enough in most other cases.
    }

    /// <summary>
    /// Finds the license key in clipboard text. "A license key is 36 characters long;
    /// if there are three keys in the text, it is not a valid input." Whole-text check
    /// first (with the surrounding whitespace the clipboard often brings along),
    /// otherwise: found exactly once.
    /// </summary>
    public static string? FindKey(string? text, bool wholeOnly = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // In whole-only mode, surrounding text is rejected. The trimmed text must be exactly the
        // 36-character key.
        if (wholeOnly) return t.Length == 36 && s_key.IsMatch(t) ? t.ToUpperInvariant() : null;

        // The keys are upper-cased before Distinct, so the same key pasted twice, or once in each
        // case, counts as one. Two different keys give null.
        var found = s_key.Matches(t).Select(m => m.Value.ToUpperInvariant()).Distinct().ToList();
        return found.Count == 1 ? found[0] : null;
    }

    private static string Mac(string text)
    {
        // A fixed-key HMAC-SHA256 gives 64 lowercase hex characters. Changing the salt changes
        // every checksum and binding already stored.
        using var h = new HMACSHA256(s_salt);
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>A detection, not a defence — it says that the record does not belong to this
    /// PC.</summary>
    public static string TrialChecksum(DateTime startUtc, string machineId)
        => Mac("trial|" + startUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + machineId);

    public static string Binding(string licenseKey, string machineId) => Mac("license|" + licenseKey + "|" + machineId);
}
