using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaptainsDeck.Core.Themes;

/// <summary>A theme as data: plain values here, brushes in the app — the core
/// stays framework-free. Colors are AARRGGBB or RRGGBB hex (RGB shorthand too).
/// The JSON schema is the stable third-party theming contract.</summary>
public sealed class ThemeDefinition
{
    /// <summary>Background of every other row, used when alternating rows are on.</summary>
    public string? AlternateRowHex { get; set; }
    public bool UsesAlternatingRowsValue { get; set; }

    /// <summary>Monospaced type throughout, the terminal look.</summary>
    public bool UseMonospacedFont { get; set; }

    /// <summary>Font families in fallback order: the first one available wins.
    /// Null or empty = the app's defaults.</summary>
    public List<string>? FontFamilies { get; set; }

    /// <summary>Lines in a pane's top frame: two when the path and the current
    /// file's name both need a place (classic NC); one when the path alone does.</summary>
    public int PaneFrameLineCount { get; set; }

    /// <summary>A second bottom line in each pane carrying the cursor file as
    /// name/size/date/attributes.</summary>
    public bool ShowsCursorInfoLine { get; set; }

    /// <summary>Path headers center the path in its frame, the classic NC look.</summary>
    public bool PrefersCenteredPathHeader { get; set; }

    /// <summary>Path headers put the path at the frame's left. Wins over
    /// PrefersCenteredPathHeader; off elsewhere.</summary>
    public bool HeaderPathLeft { get; set; }

    /// <summary>Vertical rules between the columns of each file table — the classic
    /// NC body. Off for every theme that doesn't opt in.</summary>
    public bool ShowsColumnSeparators { get; set; }

    /// <summary>The file-name part of file name cells is colored separately from its
    /// extension (the classic Norton look). Off elsewhere.</summary>
    public bool SplitNameAndExtension { get; set; }

    /// <summary>Column headers on their own text and background colors, the
    /// classic NC look. Null: the default header band and outlines.</summary>
    public string? TableHeaderTextHex { get; set; }
    public string? TableHeaderBackgroundHex { get; set; }

    /// <summary>Function key bar colors, the classic NC look: the key label's own
    /// background and text, and the action's text and the bar's own background.
    /// Null on every value: the bar's default brushes, unchanged.</summary>
    public string? FunctionKeyBarBackgroundHex { get; set; }
    public string? FunctionKeyHex { get; set; }
    public string? FunctionKeyLabelBackgroundHex { get; set; }
    public string? FunctionKeyLabelForegroundHex { get; set; }

    public static ThemeDefinition FromJson(string json) =>
        JsonSerializer.Deserialize(json, CoreJson.Default.ThemeDefinition)
        ?? throw new JsonException("empty theme");

    public string ToJson() => JsonSerializer.Serialize(this, CoreJson.Default.ThemeDefinition);

    /// <summary>Alpha, red, green and blue of a hex color; opaque unless eight
    /// digits are given. Blank input is opaque magenta.</summary>
    public static (byte A, byte R, byte G, byte B) ParseHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return (255, 255, 0, 255);
        string digits = hex.Trim().TrimStart('#');
        if (digits.Length == 3) digits = string.Concat(digits.Select(c => new string(c, 2)));
        uint value = uint.Parse(digits, NumberStyles.HexNumber);
        return digits.Length == 8
            ? ((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value)
            : ((byte)255, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Id { get; set; } = "custom";
    public string Name { get; set; } = "Custom";
    public string BackgroundHex { get; set; } = "1E1E1E";
    public string ForegroundHex { get; set; } = "E6E6E6";
    public string SelectionHex { get; set; } = "264F78";
    public string CursorHex { get; set; } = "FFC857";
    public string SelectedTextHex { get; set; } = "FFFFFF";
    public string DirectoryHex { get; set; } = "7FB7FF";
    public string ExecutableHex { get; set; } = "7EE08A";
    public string SymlinkHex { get; set; } = "C38CFF";
    public string HiddenFileHex { get; set; } = "7A7A7A";
    public string HeaderHex { get; set; } = "B8B8B8";
    public string HeaderBackgroundHex { get; set; } = "252525";
    public string BorderHex { get; set; } = "3A3A3A";
    public string StatusBarBackgroundHex { get; set; } = "181818";
    public string StatusBarForegroundHex { get; set; } = "A0A0A0";
    public string ActiveTabHex { get; set; } = "4C9AFF";
    public string InactiveTabHex { get; set; } = "7A7A7A";

    /// <summary>Every size is in virtual pixels, scaled by the app.</summary>
    public double RowHeightValue { get; set; } = 24;
    public double CornerRadiusValue { get; set; } = 4;
    public double BorderWidthValue { get; set; } = 1;
    public bool ShowsFileIconsValue { get; set; } = true;
    public double IconSizeValue { get; set; } = 16;
    public double FontSizeValue { get; set; } = 13;
    public bool ShowsTabs { get; set; } = true;
    /// <summary>"Dark" or "Light" — colors the window chrome (the title bar) when this theme applies.</summary>
    public string BaseTheme { get; set; } = "Dark";
}
