using CaptainsDeck.Core.Settings;

namespace CaptainsDeck.App.Terminal;

/// <summary>
/// The terminal's colour schemes: the app theme's own colours (id ""), a set of well-known
/// schemes, and the ones imported from Windows Terminal. Colours are "#RRGGBB"; Ansi holds the
/// 16 palette entries in ANSI order (black … bright white).
/// </summary>
public static class TerminalSchemes
{
    public sealed record Scheme(string Id, string Name, string Bg, string Fg, string Sel, string Cursor, IReadOnlyList<string> Ansi);

    private const string AppThemeName = "The app's theme";

    private static Scheme S(string id, string name, string bg, string fg, string sel, string cursor, string ansi) =>
        new(id, name, bg, fg, sel, cursor, [.. ansi.Split(' ').Select(h => "#" + h)]);

    private static readonly Scheme[] s_builtIn =
    [
        S("campbell", "Campbell", "#0C0C0C", "#CCCCCC", "#3A5F8A", "#FFFFFF",
          "0C0C0C C50F1F 13A10E C19C00 0037DA 881798 3A96DD CCCCCC 767676 E74856 16C60C F9F1A5 3B78FF B4009E 61D6D6 F2F2F2"),
        S("one-half-dark", "One Half Dark", "#282C34", "#DCDFE4", "#474E5D", "#FFFFFF",
          "282C34 E06C75 98C379 E5C07B 61AFEF C678DD 56B6C2 DCDFE4 5A6374 E06C75 98C379 E5C07B 61AFEF C678DD 56B6C2 DCDFE4"),
        S("one-half-light", "One Half Light", "#FAFAFA", "#383A42", "#D5DDEB", "#4F525D",
          "383A42 E45649 50A14F C18301 0184BC A626A4 0997B3 FAFAFA 4F525D DF6C75 98C379 E4C07A 61AFEF C577DD 56B5C1 FFFFFF"),
        S("solarized-dark", "Solarized Dark", "#002B36", "#839496", "#073642", "#93A1A1",
          "002B36 DC322F 859900 B58900 268BD2 D33682 2AA198 EEE8D5 073642 CB4B16 586E75 657B83 839496 6C71C4 93A1A1 FDF6E3"),
        S("solarized-light", "Solarized Light", "#FDF6E3", "#657B83", "#EEE8D5", "#586E75",
          "002B36 DC322F 859900 B58900 268BD2 D33682 2AA198 EEE8D5 073642 CB4B16 586E75 657B83 839496 6C71C4 93A1A1 FDF6E3"),
        S("tango-dark", "Tango Dark", "#000000", "#D3D7CF", "#3465A4", "#FFFFFF",
          "000000 CC0000 4E9A06 C4A000 3465A4 75507B 06989A D3D7CF 555753 EF2929 8AE234 FCE94F 729FCF AD7FA8 34E2E2 EEEEEC"),
        S("tango-light", "Tango Light", "#FFFFFF", "#555753", "#BCD4EE", "#000000",
          "000000 CC0000 4E9A06 C4A000 3465A4 75507B 06989A D3D7CF 555753 EF2929 8AE234 FCE94F 729FCF AD7FA8 34E2E2 EEEEEC"),
        S("gruvbox-dark", "Gruvbox Dark", "#282828", "#EBDBB2", "#504945", "#EBDBB2",
          "282828 CC241D 98971A D79921 458588 B16286 689D6A A89984 928374 FB4934 B8BB26 FABD2F 83A598 D3869B 8EC07C EBDBB2"),
        S("gruvbox-light", "Gruvbox Light", "#FBF1C7", "#3C3836", "#D5C4A1", "#3C3836",
          "FBF1C7 CC241D 98971A D79921 458588 B16286 689D6A 7C6F64 928374 9D0006 79740E B57614 076678 8F3F71 427B58 3C3836"),
    ];

    private static List<ImportedScheme> s_imported = [];

    /// <summary>The schemes imported from Windows Terminal; the list is the settings' own.</summary>
    public static List<ImportedScheme> Imported { set => s_imported = value ?? []; }

    private static IEnumerable<Scheme> All() => s_builtIn.Concat(s_imported
        .Where(i => s_builtIn.All(b => b.Id != i.Id))
        .Select(i => new Scheme(i.Id, i.Name, i.Bg, i.Fg, i.Sel, i.Cursor, i.Ansi)));

    /// <summary>The scheme with this id; null for the app theme's colours (and unknown ids).</summary>
    public static Scheme? Find(string id) => All().FirstOrDefault(s => s.Id == id);

    public static string NameOf(string id) => Find(id)?.Name ?? AppThemeName;

    /// <summary>Every choice in order, the app theme's colours first.</summary>
    public static IReadOnlyList<string> Names => [AppThemeName, .. All().Select(s => s.Name)];

    /// <summary>The id <paramref name="step"/> places on from <paramref name="id"/>, wrapping round.</summary>
    public static string Next(string id, int step)
    {
        List<string> ids = ["", .. All().Select(s => s.Id)];
        int i = Math.Max(0, ids.IndexOf(Find(id)?.Id ?? ""));
        return ids[((i + step) % ids.Count + ids.Count) % ids.Count];
    }
}
