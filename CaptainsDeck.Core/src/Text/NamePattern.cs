using System.Text;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Core.Text;

/// <summary>Every file-name filter in Captain's Deck accepts one grammar:
/// semicolon-separated masks, where <c>*</c> matches any run and <c>?</c> one
/// character. A mask containing neither stands for <c>contains</c>
/// (<c>*mask*</c>), and a lone extension like <c>.txt</c> for <c>*.txt</c>; the
/// classic <c>*.*</c> spelling is the familiar alias of plain <c>*</c>. Matching is
/// case-insensitive and Unicode-normalized; each mask is anchored to the whole
/// name.</summary>
public sealed class NamePattern
{
    private readonly List<Regex> _masks = [];

    public bool IsEmpty => _masks.Count == 0;

    public static NamePattern Parse(string? text)
    {
        NamePattern pattern = new();
        foreach (string raw in (text ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string mask = raw == "*.*" ? "*" : Fold(raw);
            if (mask.IndexOfAny(['*', '?']) < 0)
                mask = mask.StartsWith('.') && mask.Length > 1 && mask.IndexOf('.', 1) < 0
                    ? "*" + mask
                    : "*" + mask + "*";
            string expression = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            pattern._masks.Add(new Regex(expression,
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant));
        }
        return pattern;
    }

    /// <summary>Whether any mask matches the name. An empty pattern matches
    /// nothing; the caller decides what an empty filter means.</summary>
    public bool IsMatch(string name)
    {
        name = Fold(name);
        foreach (Regex mask in _masks)
            if (mask.IsMatch(name)) return true;
        return false;
    }

    // Composed normalization, and every form of sigma folded to one, so that
    // names and masks compare alike regardless of how they were typed.
    private static string Fold(string s) =>
        (s.IsNormalized(NormalizationForm.FormC) ? s : s.Normalize(NormalizationForm.FormC))
            .Replace('ς', 'σ').Replace('Σ', 'σ');
}
