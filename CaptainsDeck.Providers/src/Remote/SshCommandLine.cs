namespace CaptainsDeck.Providers.Remote;

/// What may be typed on a command line in the name of a configured server. OpenSSH parses
/// its arguments itself, so anything it takes for its own switch is one. What is left
/// is accepting only names that could not be anything else, and a path only when it names
/// a folder without quoting anyone.
public static class SshCommandLine
{
    private const string PathExtra = " ._-+,=~@#()[]{}";

    /// <summary>
    /// An empty value never passes.
    /// </summary>
    private static bool Plain(string v, string extra) => v.Length > 0 && v.All(c => char.IsLetterOrDigit(c) || extra.Contains(c));

    public static string? Target(RemoteEndpoint ep)
    {
        // Both words have to say what they are.
        if (ep.User.Length > 0 && !Plain(ep.User, "._-")) return null;
        // Colons and brackets let IPv6 addresses through.
        if (!Plain(ep.Host, ".-:[]")) return null;
        var target = (ep.User.Length > 0 ? ep.User + "@" : "") + ep.Host;
        // The user part may contain '-', so "-oX@host" would reach ssh as an option.
        return target.StartsWith('-') ? null : target;
    }

    public static string? Build(RemoteEndpoint ep, string path, bool cmdExe, out bool folderSkipped)
    {
        folderSkipped = false;
        var target = Target(ep);
        if (target is null) return null;
        // Port 22 is left out, as it is ssh's default.
        string port = ep.Port == 22 ? "" : $"-p {ep.Port} ";
        string login = "ssh " + port + target;
        // The root, an empty path and relative paths just log in.
        if (path.Length <= 1 || !path.StartsWith('/')) return login;
        // Slashes are removed before the check because PathExtra lacks them; folderSkipped tells
        // the caller the folder was dropped.
        if (!Plain(path.Replace("/", ""), PathExtra)) { folderSkipped = true; return login; }
        // The remote shell expands the command line, so every unusual character is
        // backslash-escaped. cmd.exe knows no single quotes, so it gets double ones.
        var cmd = new System.Text.StringBuilder(path.Length + 8);
        foreach (var c in path)
        {
            // Example: "/srv/my dir" becomes "/srv/my\ dir".
            if (!char.IsLetterOrDigit(c) && "._/+,=@-".IndexOf(c) < 0) cmd.Append('\\');
            cmd.Append(c);
        }
        // A failed cd is silent and the login shell starts anyway, in the home folder.
        var remote = $"cd {cmd} 2>/dev/null; exec $SHELL -l";
        char quote = cmdExe ? '"' : '\'';
        // -t forces a terminal, which ssh doesn't allocate when a command is given.
        return $"ssh -t {port}{target} {quote}{remote}{quote}";
    }
}
