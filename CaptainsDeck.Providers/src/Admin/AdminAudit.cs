using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CaptainsDeck.Providers.Admin;

/// <summary>
/// The append-only log of escape-hatch use (elevated helper).
/// </summary>
public sealed class AdminAudit(string path, bool protect = true)
{
	public string FilePath { get; } = path;

	private readonly bool _protect = protect;
	private readonly object _lock = new();
	/// <summary>
	/// The one-time setup runs at most once per instance, even when it fails.
	/// </summary>
	private bool _checked; // creation/protection tried once; the append check stays per-write
	private long _lastLength = -1;
	private string _lastHash = "";

	public static string DefaultPath { get; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "CaptainsDeck", "admin-audit.log");

	public void Write(string action, string details)
	{
		lock (_lock)
		{
			try
			{
				var dir = Path.GetDirectoryName(FilePath);
				if (dir != null && !_checked)
				{
					_checked = true;
					Directory.CreateDirectory(dir);
					if (_protect && OperatingSystem.IsWindows())
						try { Protect(dir); } catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException or IOException) { /* it stays readable */ }
				}

				// Whoever can write the log's folder could plant a link named like
				// the log and steer the next append elsewhere, so a link in the way
				// means nothing is written.
				if (IsReparse(dir) || IsReparse(FilePath)) return;

				// The hash chain: every line carries the hash of the one before it, so a
				// log changed outside the helper breaks the chain. Such a change since the
				// last write is recorded with a TAMPER line, and the chain goes on from it.
				var prev = LastHash();
				// On the first write of an instance _lastLength is -1, so no tamper check is made
				// against the log as it was found.
				var length = File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0L;
				if (_lastLength >= 0 && (length < _lastLength || prev != _lastHash))
				{
					var tampered = Line("TAMPER", $"log changed outside the helper (was {_lastLength} bytes, now {length})");
					// The marker chains off whatever the file now ends with, so the chain
					// continues from the altered content.
					Append(tampered, prev);
					prev = _lastHash; // the new entry chains off the marker, not off the broken line
				}

				Append(Line(action, details), prev);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Tabs and line breaks in the details become spaces, so each record is one line and its hash
	/// is the text after the last tab. The time is local.
	/// </summary>
	private static string Line(string action, string details)
		=> $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{Environment.UserName}\t{action}\t{details.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')}";

	private void Append(string text, string prev)
	{
		var hash = Hash(prev, text);
		File.AppendAllText(FilePath, text + "\t" + hash + Environment.NewLine, Encoding.UTF8);
		_lastHash = hash;
		// The length after this append is what the next write compares against.
		_lastLength = new FileInfo(FilePath).Length;
	}

	// Whether a path is a link of any kind. A path that does not exist yet is no
	// link. Unreadable attributes count as a link: a location nobody can look at
	// is not written to.
	private static bool IsReparse(string? path)
	{
		if (string.IsNullOrEmpty(path)) return false;
		try
		{
			return (File.Exists(path) || Directory.Exists(path))
				&& (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
	}

	// The last line's hash (the tail after the final tab) — "" before the first one.
	private string LastHash()
	{
		if (!File.Exists(FilePath)) return "";
		// Blank lines are skipped, so a trailing empty line does not reset the chain.
		var last = File.ReadLines(FilePath).LastOrDefault(l => l.Length > 0);
		return last == null ? "" : last[(last.LastIndexOf('\t') + 1)..];
	}

	/// <summary>
	/// SHA-256 as 64 lowercase hex characters over the previous hash, a newline and the record. For
	/// the first line the previous hash is "".
	/// </summary>
	private static string Hash(string prev, string text)
		=> Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(prev + "\n" + text)));

	/// <summary>
	/// Checks the log's hash chain; returns the first mismatched line's number (1-based),
	/// or <c>0</c> when the chain is intact. Note that a fully re-written log verifies
	/// clean — the chain is a tamper trail written by the same machine that writes the
	/// records, not evidence the operator can't forge.
	/// </summary>
	public static int Verify(string path)
	{
		var prev = "";
		var number = 0;
		foreach (var raw in File.ReadLines(path))
		{
			number++;
			// Blank lines still count toward the reported line number.
			if (raw.Length == 0) continue;
			var tab = raw.LastIndexOf('\t');
			// A line with no tab always counts as a mismatch.
			if (tab < 0 || raw[(tab + 1)..] != Hash(prev, raw[..tab])) return number;
			prev = raw[(tab + 1)..];
		}
		return 0;
	}

	// The log's folder gets its own rules: SYSTEM and the Administrators group keep
	// full control, ordinary users can only read it.
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static void Protect(string dir)
	{
		var acl = new System.Security.AccessControl.DirectorySecurity();
		// The owner becomes the Administrators group where the caller may set it.
		var owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
		try { acl.SetOwner(owner); } catch (InvalidOperationException) { /* the access rules are still applied */ }
		// Rules from the parent folder are dropped, so only the three rules below apply.
		acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false); // protected, no inheritance
		var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit
			| System.Security.AccessControl.InheritanceFlags.ObjectInherit;
		acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
		acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), System.Security.AccessControl.FileSystemRights.FullControl, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
		acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.ReadAndExecute, inherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
		try { new DirectoryInfo(dir).SetAccessControl(acl); }
		catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException)
		{
			// The caller may not set the owner: apply the same access rules
			// without it.
			var fallback = new System.Security.AccessControl.DirectorySecurity();
			fallback.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
			foreach (System.Security.AccessControl.FileSystemAccessRule rule in
				acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
				fallback.AddAccessRule(rule);
			new DirectoryInfo(dir).SetAccessControl(fallback);
		}
	}
}
