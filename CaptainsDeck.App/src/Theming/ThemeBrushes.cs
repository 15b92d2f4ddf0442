using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CaptainsDeck.Core.Git;
using CaptainsDeck.Core.Themes;

namespace CaptainsDeck.App.Theming;

/// <summary>
/// A theme's colours rendered to WinUI brushes plus its surface flags.
/// </summary>
public sealed class ThemeBrushes
{
    private Microsoft.UI.Xaml.Media.SolidColorBrush[]? _git;   // 8 git-mark ink brushes, built lazily
    /// <summary>Extra height added to every row, in pixels.</summary>
    public static double RowSpacing { get; set; }

    /// <summary>Doubles font size and row height of framed (retro) themes; applied in the constructor.</summary>
    public static bool DosResolution { get; set; }

    /// <summary>Segoe Fluent Icons ships with Windows 11 (build 22000 and later).</summary>
    private static bool HasFluentIcons() => System.Environment.OSVersion.Version.Build >= 22000;

    /// <summary>
    /// Fallback brushes further down reuse Header, HeaderBackground, StatusBackground, ActiveTab
    /// and StatusForeground. Those must be assigned first. The contrast pass runs last, so
    /// defaulted colours are checked too.
    /// </summary>
    public ThemeBrushes(ThemeDefinition d)
    {
        Def = d;
        Background = B(d.BackgroundHex);
        Foreground = B(d.ForegroundHex);
        CursorBar = B(d.SelectionHex);
        Marked = B(d.CursorHex);
        CursorText = B(d.SelectedTextHex);
        Directory = B(d.DirectoryHex);
        Executable = B(d.ExecutableHex);
        Symlink = B(d.SymlinkHex);
        Hidden = B(d.HiddenFileHex);
        Header = B(d.HeaderHex);
        HeaderBackground = B(d.HeaderBackgroundHex);
        Border = B(d.BorderHex);
        StatusBackground = B(d.StatusBarBackgroundHex);
        StatusForeground = B(d.StatusBarForegroundHex);
        ActiveTab = B(d.ActiveTabHex);
        // The active border comes from the static user setting, not the theme. A null or empty
        // value shares the ActiveTab brush.
        ActiveBorder = string.IsNullOrEmpty(ActiveBorderHex) ? ActiveTab : B(ActiveBorderHex);
        InactiveTab = B(d.InactiveTabHex);
        TableHeaderText = d.TableHeaderTextHex != null ? B(d.TableHeaderTextHex) : Header;
        TableHeaderBackground = d.TableHeaderBackgroundHex != null ? B(d.TableHeaderBackgroundHex) : HeaderBackground;
        FKeyBarBackground = d.FunctionKeyBarBackgroundHex != null ? B(d.FunctionKeyBarBackgroundHex) : StatusBackground;
        FKey = d.FunctionKeyHex != null ? B(d.FunctionKeyHex) : ActiveTab;
        FKeyLabelBackground = d.FunctionKeyLabelBackgroundHex != null ? B(d.FunctionKeyLabelBackgroundHex) : null;
        FKeyLabelForeground = d.FunctionKeyLabelForegroundHex != null ? B(d.FunctionKeyLabelForegroundHex) : StatusForeground;
        // Both the flag and a colour are required. Otherwise there is no alternating stripe.
        AlternateRow = d.UsesAlternatingRowsValue && d.AlternateRowHex != null ? B(d.AlternateRowHex) : null;
        // Any value other than "Light", in any case and including null, yields Dark.
        BaseTheme = string.Equals(d.BaseTheme, "Light", System.StringComparison.OrdinalIgnoreCase) ? Microsoft.UI.Xaml.ElementTheme.Light : Microsoft.UI.Xaml.ElementTheme.Dark;
        var (fontName, font, fontSize, rowHeight) = ResolveFont(d);
        FontName = fontName; Font = font; FontSize = fontSize; RowHeight = rowHeight;
        bool doubled = DosResolution && d.PaneFrameLineCount > 0;
        if (TextScale != 1.0 || doubled)
        {
            // Example: TextScale 1.3 gives Round(2.6)/2 = 1.5, and 0.8 gives Round(1.6)/2 = 1.
            // Framed themes without a monospaced font take TextScale unrounded.
            var scale = d.PaneFrameLineCount > 0 && d.UseMonospacedFont
                ? System.Math.Max(1, System.Math.Round(TextScale * 2) / 2) : TextScale; // retro mono: half steps only, never below 1
            // DosResolution stacks on the user scale. A PxPlus face at 16 with scale 1.5 doubled
            // renders at 48.
            if (doubled) scale *= 2;
            FontSize = System.Math.Round(FontSize * scale, 1);
            RowHeight = System.Math.Round(RowHeight * scale);
        }
        // RowSpacing is added after scaling, so it is never scaled. Example: FontSize 24 needs
        // Ceiling(27.6) = 28, so a scaled row of 24 plus 2 spacing still becomes 28.
        RowHeight = System.Math.Max(System.Math.Ceiling(FontSize * 1.15), RowHeight + RowSpacing); // never shorter than the font needs
        IsRetro = d.PaneFrameLineCount > 0;
        if (!IsRetro) // modern themes: keep text at WCAG AA contrast
        {
            TableHeaderText = Readable(TableHeaderText, TableHeaderBackground);
            StatusForeground = Readable(StatusForeground, StatusBackground);
            FKey = Readable(FKey, FKeyBarBackground);
            // A null label background is transparent, so the label text sits on the bar itself.
            FKeyLabelForeground = Readable(FKeyLabelForeground, FKeyLabelBackground ?? FKeyBarBackground);
        }
    }

    private static double Luminance(Windows.UI.Color c)
    {
        static double Lin(byte v) { double u = v / 255.0; return u <= 0.03928 ? u / 12.92 : System.Math.Pow((u + 0.055) / 1.055, 2.4); } // WCAG 2.x
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }
    /// <summary>WCAG 2.x contrast ratio.</summary>
    public static double Contrast(Windows.UI.Color a, Windows.UI.Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The +0.05 keeps the ratio finite on pure black. It ranges from 1 to 21; white on black
        // is 1.05 / 0.05 = 21.
        return (System.Math.Max(la, lb) + 0.05) / (System.Math.Min(la, lb) + 0.05);
    }
    /// <summary>The text colour pulled just enough towards the surface's opposite pole to clear
    /// <paramref name="ratio"/> on it.</summary>
    public static SolidColorBrush Readable(SolidColorBrush text, SolidColorBrush on, double ratio = 4.5)
    {
        var t = text.Color; var bg = on.Color;
        // Passing colours return the caller's own brush instance, with no allocation.
        if (Contrast(t, bg) >= ratio) return text;
        // A dark surface pushes text toward white, a light one toward black.
        var pole = Contrast(Microsoft.UI.Colors.White, bg) >= Contrast(Microsoft.UI.Colors.Black, bg) ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        // Twenty 5% steps, returning the first that passes. The shift is the smallest at that
        // granularity, and step 20 is the pole itself.
        for (int i = 1; i <= 20; i++)
        {
            double f = i / 20.0;
            // The adjusted colour is always opaque, whatever the text's alpha was.
            var c = Microsoft.UI.ColorHelper.FromArgb(255,
                (byte)(t.R + (pole.R - t.R) * f), (byte)(t.G + (pole.G - t.G) * f), (byte)(t.B + (pole.B - t.B) * f));
            if (Contrast(c, bg) >= ratio) return new SolidColorBrush(c);
        }
        return new SolidColorBrush(pole); // even the pole falls short
    }

    public ThemeDefinition Def { get; }
    public bool IsRetro { get; }            // PaneFrameLineCount > 0
    public SolidColorBrush Background { get; }
    public SolidColorBrush Foreground { get; }
    public SolidColorBrush CursorBar { get; }
    public SolidColorBrush Marked { get; }
    public SolidColorBrush CursorText { get; }
    public SolidColorBrush Directory { get; }
    public SolidColorBrush Executable { get; }
    public SolidColorBrush Symlink { get; }
    public SolidColorBrush Hidden { get; }
    public SolidColorBrush Header { get; }
    public SolidColorBrush HeaderBackground { get; }
    public SolidColorBrush Border { get; }
    public SolidColorBrush StatusBackground { get; }
    public SolidColorBrush StatusForeground { get; }
    public SolidColorBrush ActiveTab { get; }
    public SolidColorBrush ActiveBorder { get; }
    public static string? ActiveBorderHex { get; set; }
    public static bool ActiveBorderFrame { get; set; }
    public SolidColorBrush InactiveTab { get; }
    public SolidColorBrush TableHeaderText { get; }
    public SolidColorBrush TableHeaderBackground { get; }
    public SolidColorBrush FKeyBarBackground { get; }
    public SolidColorBrush FKey { get; }
    public SolidColorBrush? FKeyLabelBackground { get; } // null = transparent
    public SolidColorBrush FKeyLabelForeground { get; }
    public SolidColorBrush? AlternateRow { get; }
    public ElementTheme BaseTheme { get; }

    /// <summary>The list font's user scale factor (Settings · Appearance). 1.0 = the design
    /// point; applied in the constructor above.</summary>
    public static double TextScale { get; set; } = 1.0;

    /// <summary>The font family name the list actually renders in, after fallback.</summary>
    public string FontName { get; }

    public FontFamily Font { get; }
    public double FontSize { get; }
    /// <summary>The effective row height: never shorter than the font needs.</summary>
    public double RowHeight { get; }

    // Estimated character advance for sizing columns.
    public double CharWidth
    {
        get
        {
            // Advance ratios are per face. A monospaced 16 px font gives 9.6 px per character, a
            // proportional one 8.8.
            if (FontName == "VT323") return FontSize * 0.45;
            if (FontName.StartsWith("PxPlus", System.StringComparison.Ordinal)
                || FontName.StartsWith("Px437", System.StringComparison.Ordinal)) return FontSize * 0.5; // half-width cells
            return Def.UseMonospacedFont ? FontSize * 0.6 : FontSize * 0.55;
        }
    }

    /// <summary>The row's git-mark ink; null = leave the row to its own colouring.
    /// Brushes are shared per mark so repeated lookups stay allocation-free.</summary>
    public SolidColorBrush? GitBrush(GitMark m, bool forName)
    {
        if (m == GitMark.None) return null;
        // Ignored is answered before the cache, so it reuses the hidden-file brush.
        if (m == GitMark.Ignored) return Hidden;        // dimmed, like hidden files
        if (IsRetro)                                     // retro: the mark takes the header ink, the name keeps its own
            return forName ? null : TableHeaderText;
        // BaseTheme is fixed per instance, so the palette picked on the first call stays valid for
        // the cache.
        bool light = BaseTheme == ElementTheme.Light;
        _git ??= (light ? new[] { "000000", "B0AAA0", "B85C38", "7A4F8C", "B03A2E", "3D7A2E", "2A5C8C", "C0266D" }
        : new[] { "000000", "7A7A7A", "FFA94D", "C38CFF", "FF6B6B", "7EE08A", "5CA8FF", "FF4FD8" })
            .Select(h => B(h)).ToArray();
        // Array order must follow GitMark's numeric values, with slot 0 standing for None. A mark
        // above 7 throws.
        return _git[(int)m];
    }

    /// <summary>
    /// Precedence matters: a hidden directory is drawn as hidden, and a symlinked directory as a
    /// directory.
    /// </summary>
    public SolidColorBrush ForItem(Core.Models.FileItem it) => it.IsHidden ? Hidden : it.IsDirectory ? Directory :
        it.IsSymlink ? Symlink : it.IsExecutable ? Executable : Foreground;

    public static Windows.UI.Color ToColor(string hex)
    {
        var (a, r, g, b) = ThemeDefinition.ParseHex(hex);
        return Microsoft.UI.ColorHelper.FromArgb(a, r, g, b);
    }

    private static SolidColorBrush B(string hex) => new SolidColorBrush(ToColor(hex));

    /// <summary>A colour slot: "RRGGBB" or "AARRGGBB", optional leading "#".</summary>
    public static bool IsHex(string? s)
    {
        // Surrounding whitespace and every leading '#' are dropped. Null is never a colour.
        s = s?.Trim().TrimStart('#');
        return s is { Length: 6 or 8 } && System.Linq.Enumerable.All(s, System.Uri.IsHexDigit);
    }

    /// <summary>
    /// The second family is a glyph fallback for code points the first face lacks.
    /// </summary>
    public static FontFamily IconFont { get; } = new(HasFluentIcons() ? "Segoe Fluent Icons, Segoe MDL2 Assets" : "ms-appx:///Assets/Fonts/CaptainsDeckIcons.ttf#Captains Deck Icons, Segoe MDL2 Assets");
    /// <summary>Fonts shipped with the app, keyed by family name.</summary>
    private static readonly Dictionary<string, string> Bundled = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
            ["PxPlus IBM VGA8"] = "ms-appx:///Assets/Fonts/PxPlus_IBM_VGA8.ttf#PxPlus IBM VGA8",
            ["VT323"]           = "ms-appx:///Assets/Fonts/VT323-Regular.ttf#VT323",
            ["JetBrains Mono"]  = "ms-appx:///Assets/Fonts/JetBrainsMono-Regular.ttf#JetBrains Mono",
        };
    /// <summary>Windows' own faces, assumed present without checking the font registry.</summary>
    private static readonly string[] AssumedSystemFonts = { "Segoe UI", "Segoe UI Variable Text", "Consolas", "Cascadia Mono", "Cascadia Code" };

    /// <summary>User override for the list font (Settings · Appearance); empty = the theme's
    /// pick. Framed (retro) themes keep their own face.</summary>
    public static string ListFontOverride { get; set; } = "";

    /// <summary>Whether the list splits names and extensions into two columns.</summary>
    public bool SplitNameAndExtensionFallback() => Def.SplitNameAndExtension;

    /// <summary>Width of the active pane's border.</summary>
    public static int ActiveBorderWidth { get; set; } = 2;

    private static bool IsInstalled(string family)
    {
        // Loaded once per process. Fonts installed later go unseen until restart.
        s_installed ??= LoadInstalledFontNames();
        // Prefix match, so "Consolas" finds "Consolas (TrueType)". It would also accept a longer
        // family that merely starts with the same text.
        return s_installed.Any(n => n.StartsWith(family, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The Windows font list: Fonts-registry value names are the installed faces ("Consolas
    /// (TrueType)", "Cascadia Code"); face matching is family-prefix, so the suffix doesn't matter.
    /// Machine + per-user roots.</summary>
    private static HashSet<string> LoadInstalledFontNames()
    {
        var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            try
            {
                using var key = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts");
                if (key != null) foreach (var v in key.GetValueNames()) names.Add(v);
            }
            catch (System.Security.SecurityException) { }
        return names;
    }
    private static HashSet<string>? s_installed;

    private static (string Name, FontFamily Font, double Size, double Row) ResolveFont(ThemeDefinition d)
    {
        // A null list means the Windows default for the theme's style. An empty list drops
        // straight to Segoe UI.
        var families = d.FontFamilies ?? new List<string> { d.UseMonospacedFont ? "Cascadia Mono" : "Segoe UI Variable Text" };
        if (ListFontOverride.Length > 0 && d.PaneFrameLineCount == 0) // retro themes keep their own face
            families = [ListFontOverride, .. families];
        foreach (var family in families)
        {
            // Bundled faces win even when also installed, but only when their file is in the build
            // output's Assets/Fonts; otherwise the list goes on. The name kept is the theme's
            // spelling, which CharWidth compares case-sensitively.
            if (Bundled.TryGetValue(family, out var r) && System.IO.File.Exists(System.IO.Path.Combine(
                    System.AppContext.BaseDirectory, r["ms-appx:///".Length..r.IndexOf('#')])))
                return Sized(d, family, new FontFamily(r));
            if (AssumedSystemFonts.Contains(family, System.StringComparer.OrdinalIgnoreCase) || IsInstalled(family))
                return Sized(d, family, new FontFamily(family));
        }
        // Nothing found: fall back to Segoe UI.
        return Sized(d, "Segoe UI", new FontFamily("Segoe UI"));
    }

    private static (string, FontFamily, double, double) Sized(ThemeDefinition d, string name, FontFamily f)
    {
        // Only framed themes that use a monospaced font get native cell sizes. Everything else
        // uses the theme's size and row height.
        if (!d.UseMonospacedFont || d.PaneFrameLineCount == 0) return (name, f, d.FontSizeValue, d.RowHeightValue);
        // Retro monospace faces use their native size and cell.
        var (size, row) = name switch
        {
            "VT323" => (20, 18),
            _ when name.StartsWith("PxPlus", System.StringComparison.OrdinalIgnoreCase) => (16, 16),
            _ when name.StartsWith("Perfect DOS", System.StringComparison.OrdinalIgnoreCase) => (16, 17),
            _ when name.StartsWith("Px437", System.StringComparison.OrdinalIgnoreCase) => (16, 17),
            _ => (14, 18),
        };
        return (name, f, size, row);
    }
}
