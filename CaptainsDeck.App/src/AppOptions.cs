namespace CaptainsDeck.App;

/// <summary>
/// The command-line options the dock supports, parsed from the process arguments.
/// </summary>
public sealed class AppOptions
{
    public string?  LeftPath         { get; private set; }
    public string?  RightPath        { get; private set; }
    public string?  Theme            { get; private set; }
    public string?  ListImpl         { get; private set; }
    public bool     Bench            { get; private set; }
    public bool     ExitAfterBench   { get; private set; }
    public string?  BenchPath        { get; private set; }
    public bool     Perf             { get; private set; }
    public bool     Minimized        { get; private set; }

    // Windows' file dialogs hand back a quoted absolute path ending in a backslash (e.g. "D:\"),
    // and cmd.exe quotes an argument that contains spaces — and when the argument itself ends in
    // `\` the closing quote is written `\"`, which the Win32 command-line parser reads as an
    // *escaped* quote, so the value arrives ending in `"` instead of `\`. Normalise such a value
    // back to a plain absolute path with a single trailing separator.
    public static string? CleanPath(string? p) =>
        p is not null && p.EndsWith('"') ? p.TrimEnd('"') + "\\" : p;

    // A bare drive root IS fully qualified ("C:\"); a share root is UNC ("\\host\share").
    private static bool IsFullPath(string? p) =>
        p is not null && (Path.IsPathFullyQualified(p) || p.StartsWith(@"\\", StringComparison.Ordinal));

    /// <summary>
    /// A later option overwrites an earlier one. Unknown "--" options and relative positional paths
    /// are silently ignored.
    /// </summary>
    public static AppOptions Parse(string[] args)
    {
        var o = new AppOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Next consumes the following argument by advancing i, so a value is never reparsed as
            // an option, even one starting with "--". When the option is last it yields null,
            // which clears any value set earlier.
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            // Invariant lowering makes option names case-insensitive, whatever the current
            // culture.
            switch (arg.ToLowerInvariant())
            {
                case "--left":            o.LeftPath       = CleanPath(Next()); break;
                case "--right":           o.RightPath      = CleanPath(Next()); break;
                case "--theme":           o.Theme          = Next();            break;
                case "--list":            o.ListImpl       = Next();            break;
                case "--bench":           o.Bench          = true;              break;
                case "--exit-after-bench": o.ExitAfterBench = true;             break;
                case "--bench-path":      o.BenchPath      = Next();            break;
                case "--perf":            o.Perf           = true;              break;
                case "--minimized":       o.Minimized      = true;              break;
                // Cleaning runs before the check, so a mangled D:" becomes D:\ and counts as fully
                // qualified.
                default:
                    // A bare positional absolute path seeds the left pane, unless one is already set.
                    if (!arg.StartsWith("--", StringComparison.Ordinal)
                        && o.LeftPath is null
                        && IsFullPath(CleanPath(arg)))
                        o.LeftPath = CleanPath(arg);
                    break;
            }
        }
        return o;
    }
}
