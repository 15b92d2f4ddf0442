using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Settings;

namespace CaptainsDeck.App.Operations;

/// <summary>
/// The terminal and comparison tools that can serve a tab's folder and two selected
/// files. A blank terminal setting means the most capable terminal present; a blank
/// comparison setting means the built-in one.
/// </summary>
public static class ExternalApps
{
    /// <summary>
    /// Array order is the cycling order for Step; the blank id is the automatic choice.
    /// </summary>
    public static readonly (string Id, string Label)[] Terminals =
    [
        ("", "Automatic"),
        ("wt", "Windows Terminal"),
        ("pwsh", "PowerShell 7"),
        ("powershell", "Windows PowerShell"),
        ("cmd", "Command Prompt")
    ];

    public static readonly (string Id, string Label)[] CompareTools =
    [
        ("", "Built-in"),
        ("winmerge", "WinMerge"),
        ("bcompare", "Beyond Compare"),
        ("vscode", "VS Code")
    ];

    public static string NameOf((string Id, string Label)[] known, string setting)
    {
        foreach (var (id, label) in known)
        {
            if (string.Equals(id, setting.Trim(), StringComparison.OrdinalIgnoreCase))
                return label;
        }

        return "Custom: " + setting.Trim();
    }

    /// <summary>
    /// The next entry after the current one, looping. A custom command steps onto
    /// the first option.
    /// </summary>
    public static string Step((string Id, string Label)[] known, string setting, int delta)
    {
        int at = Array.FindIndex(known, k => string.Equals(k.Id, setting.Trim(), StringComparison.OrdinalIgnoreCase));
        // C# % keeps the dividend's sign, hence the second modulo: with 5 terminals, at 0 and
        // delta -1 gives (-1 % 5 + 5) % 5 = 4, "cmd"; at 4 and delta +1 gives 0, the blank id.
        return known[((at < 0 ? 0 : at + delta) % known.Length + known.Length) % known.Length].Id;
    }

    /// <summary>
    /// Looks for the wt.exe execution alias in the user's WindowsApps folder.
    /// </summary>
    private static bool HasWindowsTerminal() =>
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "wt.exe"));

    /// <summary>
    /// Resolves the terminal setting to a program and arguments. Windows Terminal
    /// and PowerShell 7 are handed the folder on their command line.
    /// </summary>
    public static (string FileName, string Arguments) TerminalCommand(string setting, string folder)
    {
        string id = setting.Trim();
        if (id.Length == 0)
            id = HasWindowsTerminal() ? "wt" : "powershell";

        // Lowercased only for matching; a custom template keeps its original case.
        switch (id.ToLowerInvariant())
        {
            case "wt":
                return ("wt.exe", "-d " + CommandTemplate.Quote(folder));
            case "pwsh":
                return ("pwsh.exe", "-NoExit -WorkingDirectory " + CommandTemplate.Quote(folder));
            case "powershell":
                // These two get no folder argument and start in the working directory passed to
                // Start.
                return ("powershell.exe", "-NoExit");
            case "cmd":
                return ("cmd.exe", "/K");
        }

        // A custom command can use {folder}.
        string custom = CommandTemplate.Fill(id, new Dictionary<string, string> { ["folder"] = folder });
        return CommandTemplate.Split(custom);
    }

    /// <summary>
    /// Each root is tried with every relative path before the next root. The bare fallback name is
    /// left for shell execution to resolve.
    /// </summary>
    private static string FirstExisting(string fallback, params string[] relative)
    {
        string[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        ];

        foreach (string root in roots)
        {
            foreach (string part in relative)
            {
                // GetFolderPath returns an empty string for a folder that doesn't exist, and
                // combining with it would test a path relative to the current directory.
                if (root.Length > 0 && File.Exists(Path.Combine(root, part)))
                    return Path.Combine(root, part);
            }
        }

        return fallback;
    }

    /// <summary>
    /// The comparison command for two files. A template that doesn't mention
    /// {left} or {right} gets both appended as quoted paths.
    /// </summary>
    public static (string FileName, string Arguments)? CompareCommand(string setting, string left, string right)
    {
        string id = setting.Trim();
        // Null tells the caller to use the built-in comparison.
        if (id.Length == 0)
            return null;

        string pair = CommandTemplate.Quote(left) + " " + CommandTemplate.Quote(right);
        switch (id.ToLowerInvariant())
        {
            case "winmerge":
                return (FirstExisting("WinMergeU.exe", @"WinMerge\WinMergeU.exe", @"Programs\WinMerge\WinMergeU.exe"), pair);
            case "bcompare":
                return (FirstExisting("BCompare.exe", @"Beyond Compare 5\BCompare.exe", @"Beyond Compare 4\BCompare.exe"), pair);
            case "vscode":
                return (FirstExisting("code", @"Programs\Microsoft VS Code\Code.exe", @"Microsoft VS Code\Code.exe"), "--diff " + pair);
        }

        string filled = CommandTemplate.Fill(id, new Dictionary<string, string> { ["left"] = left, ["right"] = right });
        // Checked on the raw template; mentioning either placeholder suppresses the appended pair.
        if (!CommandTemplate.Mentions(id, "left") && !CommandTemplate.Mentions(id, "right"))
            filled += " " + pair;

        return CommandTemplate.Split(filled);
    }

    /// <summary>
    /// Starts whatever was resolved and returns the message to show if it couldn't.
    /// </summary>
    public static string? Start((string FileName, string Arguments) command, string? workingDirectory)
    {
        try
        {
            // Shell execution lets a bare name like "code" resolve, and expansion allows
            // %VARIABLES% in the program name.
            Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables(command.FileName), command.Arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = workingDirectory ?? ""
            });
            AppLog.Info("started " + Path.GetFileName(command.FileName));
            return null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return "Couldn't start " + command.FileName + ":\n" + exception.Message;
        }
    }
}
