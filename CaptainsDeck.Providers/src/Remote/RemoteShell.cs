using System.Linq;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// A target that is already there, so nothing was written.
/// </summary>
public sealed class RemoteExistsException(string message) : IOException(message)
{
}

/// <summary>
/// One finished command: its exit code, what it printed, and its errors.
/// </summary>
public sealed record RemoteCommandResult(int ExitCode, string Output, string Error);

/// <summary>
/// Runs one command on the host, the way a shell session does. Where the protocol and
/// the server agree, this is what makes an archive of many files a round trip that
/// moves a few bytes instead of downloading and uploading the lot.
/// </summary>
public interface IRemoteExec
{
	/// <summary>
	/// Runs it to the end. The whole of the answer is back at once, so it is for what
	/// prints a line, not for a copy; that one is <see cref="RunWatched"/>.
	/// </summary>
	RemoteCommandResult Run(string command, CancellationToken ct);

	/// <summary>
	/// As Run, but each line as it comes, while it is still running, where the connection
	/// can do that.
	///
	/// The text is all here at the end too; a caller that wants the program's own words
	/// reads it once, after.
	/// </summary>
	RemoteCommandResult RunWatched(string command, Action<string> onLine, CancellationToken ct)
	{
		// Without a way to read while it runs, the lines all come once it is done.
		var r = Run(command, ct);
		// Lines split on \n with \r trimmed, so CRLF output reads the same. Output ending in a
		// newline gives one last empty line.
		foreach (var line in r.Output.Split('\n')) onLine(line.TrimEnd('\r'));
		return r;
	}
}

/// <summary>
/// The commands a shell would run, and the ones below that no protocol has a name for.
/// Everything is quoted, because a folder with a space in its name is the ordinary case.
/// </summary>
public static class RemoteShell
{
	/// <summary>
	/// POSIX single quotes take everything literally. A quote inside closes, adds an escaped one,
	/// and reopens: it's becomes 'it'\''s'.
	/// </summary>
	public static string Quote(string s) =>
		"'" + s.Replace("'", @"'\''", StringComparison.Ordinal) + "'";

	/// <summary>
	/// A copy of a file or a folder, its modification times kept. A target already there
	/// is refused with exit code 17 before anything is written.
	/// </summary>
	public static string Copy(string from, string to) =>
		$"test ! -e {Quote(to)} && test ! -L {Quote(to)} || {{ echo 'already exists' >&2; exit 17; }}; " +
		$"cp -Rp -- {Quote(from)} {Quote(to)}";

	/// <summary>
	/// Packs the named entries of a folder into one archive on the host, so however many
	/// are there it downloads as a single file. Null where the folder or a name is
	/// unsafe to put on a command line, or the format has no tool here.
	///
	/// The first line of what it writes is the shell's process id, and a size line then
	/// every second while it is still running.
	/// </summary>
	public static string? PackWatched(string folder, IReadOnlyList<string> names, string archiveName)
	{
		// Only direct entries of the folder go in, and the archive is always written inside it.
		if (names.Count == 0 || archiveName.Contains('/') ||
			names.Any(n => n.Length == 0 || n.Contains('/') || n is "." or ".."))
			return null;

		// SIGPIPE ignored, so a closed connection shows as a failed echo. And packed in
		// the background so the size lines keep coming while it runs.
		const string nl = "\n";
		var list = string.Join(" ", names.Select(n => Quote("./" + n)));
		var arc = Quote("./" + archiveName);
		var lower = archiveName.ToLowerInvariant();
		// Here zip writes to standard output and the shell redirects it into the archive, where
		// Pack lets zip write the file itself.
		var tool = lower.EndsWith(".zip", StringComparison.Ordinal)
			? $"zip -r -q -y -nw - {list} > {arc}"
			: lower.EndsWith(".tar.gz", StringComparison.Ordinal) || lower.EndsWith(".tgz", StringComparison.Ordinal)
				? $"tar -czf {arc} {list}"
				: lower.EndsWith(".tar.bz2", StringComparison.Ordinal) ? $"tar -cjf {arc} {list}"
				: lower.EndsWith(".tar.xz", StringComparison.Ordinal) ? $"tar -cJf {arc} {list}"
				: lower.EndsWith(".tar", StringComparison.Ordinal) ? $"tar -cf {arc} {list}"
				: null;
		// An unknown ending returns null before any command is built.
		if (tool == null) return null;

		// Order matters: the pid line has to come first, and the existence test comes after the
		// cd, since the archive path is relative to the folder.
		var script =
			"trap '' PIPE" + nl +
			$"cd -- {Quote(folder)} || exit 1" + nl +
			// Refused here the same way an upload is refused there, and for the same reason.
			$"test ! -e {arc} || {{ echo 'already exists' >&2; exit 17; }}" + nl +
			// The tool's errors go to a temporary file, and come out at the end.
			$"E=$(mktemp 2>/dev/null) || E=./.cdpack-err.$$" + nl +
			// Into the archive itself and not through this pipe, so only the size lines
			// cross the connection.
			tool + " 2>\"$E\" &" + nl +
			$"P=$!" + nl +
			"echo \"pid $P\"" + nl +
			"while kill -0 $P 2>/dev/null; do" + nl +
			$"  S=$( {{ wc -c < {arc}; }} 2>/dev/null ) || S=0" + nl +
			// An echo that fails means nobody is reading any more: the packing is stopped
			// and its archive removed.
			$"  if ! echo \"size $S\"; then kill $P 2>/dev/null; wait $P 2>/dev/null; rm -f -- {arc} \"$E\"; exit 130; fi" + nl +
			"  sleep 1" + nl +
			"done" + nl +
			"wait $P; R=$?" + nl +
			"cat \"$E\" >&2; rm -f -- \"$E\"" + nl +
			$"[ $R -eq 0 ] || rm -f -- {arc}" + nl +
			"exit $R";

		// Run under sh whatever the login shell is. Quoting the script again turns each of its own
		// quotes into '\''.
		return "sh -c " + Quote(script);
	}

	/// <summary>
	/// Ends a PackWatched packing, and takes the archive back so the folder is as the
	/// user left it.
	/// </summary>
	public static string StopPack(int pid, string folder, string archiveName) =>
		$"kill {pid} 2>/dev/null; sleep 1; rm -f -- " +
		Quote(folder.TrimEnd('/') + "/" + archiveName);

	/// <summary>
	/// Packs the named entries of a folder into one archive on the host, so however many
	/// are there it downloads as a single file. Null where the folder or a name is unsafe
	/// to put on a command line, or the format has no tool here.
	/// </summary>
	public static string? Pack(string folder, IReadOnlyList<string> names, string archiveName)
	{
		if (names.Count == 0 || archiveName.Contains('/') ||
			names.Any(n => n.Length == 0 || n.Contains('/') || n is "." or ".."))
			return null;

		// Naming each after "./" keeps a first letter of "-" from being read as an option.
		var list = string.Join(" ", names.Select(n => Quote("./" + n)));
		var arc = Quote("./" + archiveName);
		var lower = archiveName.ToLowerInvariant();
		var tool = lower.EndsWith(".zip", StringComparison.Ordinal)
			? $"zip -r -q -y -nw {arc} {list}"
			: lower.EndsWith(".tar.gz", StringComparison.Ordinal) || lower.EndsWith(".tgz", StringComparison.Ordinal)
				? $"tar -czf {arc} {list}"
				: lower.EndsWith(".tar.bz2", StringComparison.Ordinal) ? $"tar -cjf {arc} {list}"
				: lower.EndsWith(".tar.xz", StringComparison.Ordinal) ? $"tar -cJf {arc} {list}"
				: lower.EndsWith(".tar", StringComparison.Ordinal) ? $"tar -cf {arc} {list}"
				: null;
		// Joined with &&, so a failed cd or an archive already there stops before the tool runs.
		// The exit inside the braces ends the whole command with 17.
		return tool == null ? null : $"cd -- {Quote(folder)} && " +
			$"{{ test ! -e {arc} || {{ echo 'already exists' >&2; exit 17; }}; }} && " + tool;
	}

	/// <summary>
	/// Which program unpacks it here, or null for an archive this cannot do on the host.
	/// </summary>
	public static string? ExtractTool(string name)
	{
		// Case does not matter here. .tbz2, .txz and .tar.zst unpack, but Pack has no tool for
		// them.
		var n = name.ToLowerInvariant();
		return n.EndsWith(".zip", StringComparison.Ordinal) ? "unzip"
			: n.EndsWith(".tar", StringComparison.Ordinal) ||
			  n.EndsWith(".tar.gz", StringComparison.Ordinal) || n.EndsWith(".tgz", StringComparison.Ordinal) ||
			  n.EndsWith(".tar.bz2", StringComparison.Ordinal) || n.EndsWith(".tbz2", StringComparison.Ordinal) ||
			  n.EndsWith(".tar.xz", StringComparison.Ordinal) || n.EndsWith(".txz", StringComparison.Ordinal) ||
			  n.EndsWith(".tar.zst", StringComparison.Ordinal) ? "tar"
			: null;
	}

	/// <summary>
	/// The folder an archive is unpacked into beside it: "docs.tar.gz" becomes "docs",
	/// and a name without a known ending gets " contents" after it.
	/// </summary>
	public static string FolderFor(string name)
	{
		// "DOCS.TAR.GZ" becomes "DOCS". A name that is only an ending, like ".zip", is kept whole
		// and becomes ".zip contents".
		foreach (var ext in new[] { ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst", ".tgz", ".tbz2", ".txz", ".tar", ".zip" })
			if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && name.Length > ext.Length)
				return name[..^ext.Length];
		return name + " contents";
	}

	/// <summary>
	/// Unpacks an archive into a new folder, on whatever the server has for it.
	/// Null where the format has no tool here, or a name would be read as a glob.
	/// </summary>
	public static string? Extract(string archive, string intoFolder)
	{
		var tool = ExtractTool(archive);
		if (tool == null) return null;

		// unzip expands its own wildcards.
		if (tool == "unzip" && archive.IndexOfAny(['*', '?', '[', ']', '\\']) >= 0) return null;

		var into = Quote(intoFolder);
		// mkdir without -p fails when the folder appears between the test and it, so the tool only
		// unpacks into a folder this command made. The -- keeps a name starting with "-" from
		// reading as an option.
		var pre = $"test ! -e {into} || {{ echo 'already exists' >&2; exit 17; }}; mkdir -- {into} && ";

		// unzip leaves a file already there and returns nonzero, which is how it says so.
		// tar without -k replaces one, which is how it says nothing at all.
		return tool == "unzip"
			? pre + $"unzip -q -n {Quote(archive)} -d {into}"
			: pre + $"tar -x -k -f {Quote(archive)} -C {into}";
	}
}
