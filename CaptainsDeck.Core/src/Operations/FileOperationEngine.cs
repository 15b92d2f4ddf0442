using System.Diagnostics;
using CaptainsDeck.Core.IO;

namespace CaptainsDeck.Core.Operations;

/// <summary>
/// Copy, move, delete, rename, create - with every choice made through <see cref="IOperationPrompt"/>.
/// Nothing in here reads from a user.
/// </summary>
public sealed partial class FileOperationEngine : IOperationRunner
{
	readonly IOperationBackend _fs;
	readonly IOperationPrompt _prompt;

	readonly TransferOptions _options;
	FolderDecision? _folderForAll;
	string? _folderNewName;
	readonly List<string> _replaceInside = new();

	/// <summary>Folder depth limit for planning; guards against cycles created by a junction in the tree.</summary>
	const int MaxDepth = 256;

	/// <summary>HRESULT for 'access denied'.</summary>
	const int E_ACCESSDENIED = unchecked((int)0x80070005);

	/// <summary>
	/// The snapshot is replaced whole, never edited in place, so a reader on another thread always
	/// sees one consistent sample.
	/// </summary>
	volatile OperationSnapshot _snapshot = OperationSnapshot.Empty;
	public OperationSnapshot Snapshot => _snapshot;

	/// <summary>Running-clock and rolling-rate state for the progress sample.</summary>
	readonly Stopwatch _clock = new();
	double _pausedAtStart;
	long _resumedBytes, _fileResumed;

	void StartClock()
	{
		_clock.Restart();
		// Only pause time that accrues after this point is subtracted in Publish, so pauses from
		// earlier operations don't count.
		_pausedAtStart = TransferControl.PausedSeconds;
		_resumedBytes = _fileResumed = 0;
	}

	ConflictDecision? _conflictForAll;
	ErrorChoice? _errorForAll;

	int _totalFiles, _doneFiles;
	long _totalBytes, _doneBytes;

	/// <summary>
	/// Folders we could not read. A path listed here has unknown contents in the plan, so a later delete
	/// of a folder that *contains* one must not run - Directory.Delete(recursive) on the parent cannot
	/// refuse to descend, so the only safe move is not to delete the parent.
	/// </summary>
	readonly HashSet<string> _unscanned = new(StringComparer.OrdinalIgnoreCase);

	public FileOperationEngine(IOperationBackend fs, IOperationPrompt prompt, TransferOptions? options = null)
	{
		_fs = fs;
		_prompt = prompt;
		_options = options ?? new TransferOptions();
	}

	public Task<OperationResult> CopyAsync(IReadOnlyList<string> sources, string targetDirectory, CancellationToken ct = default)
		=> Task.Run(() => Transfer(sources, targetDirectory, move: false, ct));

	public Task<OperationResult> MoveAsync(IReadOnlyList<string> sources, string targetDirectory, CancellationToken ct = default)
		=> Task.Run(() => Transfer(sources, targetDirectory, move: true, ct));

	/// <summary>
	/// One item, onto one exact path: the item lands already *named* how it will live there, instead of
	/// being transferred under its old name and renamed after.
	/// </summary>
	public Task<OperationResult> TransferAsAsync(string source, string targetDirectory, string newName, bool move, CancellationToken ct = default)
	{
		FileOperationEngine.ValidateName(newName, allowSeparators: false);
		return Task.Run(() => Transfer(new[] { source }, targetDirectory, move, ct, newName: newName));
	}

	public Task<OperationResult> DeleteAsync(IReadOnlyList<string> paths, bool permanently, CancellationToken ct = default)
		=> Task.Run(() => permanently ? DeletePermanently(paths, ct) : Recycle(paths, ct));

	// --------------------------------------------------------------------- create / rename (never prompts)

	/// <summary>
	/// Creates a folder and returns its full path. Rejects invalid names and names that already exist.
	/// </summary>
	public static string CreateDirectory(IOperationBackend fs, string parent, string name)
	{
		FileOperationEngine.ValidateName(name, allowSeparators: true);
		var path = Path.GetFullPath(Path.Combine(parent, name));
		if (fs.DirectoryExists(path) || fs.FileExists(path))
			throw new IOException($"'{name}' already exists.");

		fs.CreateDirectory(path);
		return path;
	}

	/// <summary>
	/// Renames <paramref name="path"/> to <paramref name="newName"/> within its current folder. Returns the
	/// new full path. Throws <see cref="IOException"/> when the name is taken or the path is a root.
	/// </summary>
	public static string Rename(IOperationBackend fs, string path, string newName)
	{
		ValidateName(newName, allowSeparators: false);

		var parent = Path.GetDirectoryName(path)
			?? throw new IOException("Cannot rename a root.");
		var fullTarget = Path.Combine(parent, newName);

		// No-op: hand back the original path untouched rather than an equal string or a racy self-delete.
		if (string.Equals(path, fullTarget, StringComparison.Ordinal))
			return path;

		// Case-only change on a case-insensitive volume: 'readme.md' -> 'README.md' is the *same file*, so
		// the target exists under our own name. Allowed only when the new name differs from the old one
		// *in case*; a different item still collides.
		var sameNameOnDisk = string.Equals(path, fullTarget, StringComparison.OrdinalIgnoreCase);
		if (!sameNameOnDisk && (fs.FileExists(fullTarget) || fs.DirectoryExists(fullTarget)))
			throw new IOException($"'{newName}' already exists.");

		var isDir = fs.DirectoryExists(path);
		// overwrite: false, so a file move can never replace something already at the target.
		void Move(string from, string to) { if (isDir) fs.MoveDirectory(from, to); else fs.MoveFile(from, to, overwrite: false); }
		if (sameNameOnDisk)
		{
			// Case-only: move away to a temp name first, then to the intended spelling.
			var temp = Path.Combine(parent, $".cd-rename-{Guid.NewGuid():N}");
			Move(path, temp);
			Move(temp, fullTarget);
		}
		else
		{
			Move(path, fullTarget);
		}

		return fullTarget;
	}

	/// <summary>Rejects names Windows itself won't hold, with text the pane can show verbatim.</summary>
	public static void ValidateName(string name, bool allowSeparators)
	{
		if (string.IsNullOrWhiteSpace(name))
			throw new ArgumentException("The name is empty.");
		// With separators allowed, a name such as "a\b" passes, and CreateDirectory makes the
		// nested path in one call.
		var banned = Path.GetInvalidFileNameChars().Where(c => !allowSeparators || (c != '\\' && c != '/'));
		if (name.IndexOfAny(banned.ToArray()) >= 0)
			throw new ArgumentException($"'{name}' contains characters that aren't allowed.");
		// The name is trimmed first, so " .. " is rejected as well.
		if (name.Trim() is "." or "..")
			throw new ArgumentException("That name isn't allowed.");
	}

	// ----------------------------------------------------------------------- copy / move

	OperationResult Transfer(IReadOnlyList<string> sources, string targetDirectory, bool move, CancellationToken ct, string? newName = null)
	{
		var result = new OperationResult();
		StartClock();
		targetDirectory = Path.GetFullPath(targetDirectory);

		try
		{
			foreach (var source in sources)
			{
				// This runs before any planning, so copying or moving a folder into itself or a
				// descendant touches nothing.
				if (_fs.DirectoryExists(source) && IsSameOrInside(targetDirectory, source))
					throw new InvalidOperationException($"Cannot {(move ? "move" : "copy")} '{Path.GetFileName(source)}' into itself.");
			}

			// Moves that stay on one volume relocate instead of recopying: a move rewrites a directory
			// entry, which is far faster than reading every byte twice.
			var plan = new List<PlanItem>();
			var relocate = new List<(string Source, string Target, bool IsDir)>();
			foreach (var top in sources)
			{
				ct.ThrowIfCancellationRequested();

				var sourceFull = Path.GetFullPath(top);
				// The trailing separator is trimmed so "C:\docs\" yields "docs" rather than an
				// empty name.
				var name = newName ?? Path.GetFileName(sourceFull.TrimEnd(Path.DirectorySeparatorChar));
				var target = Path.Combine(targetDirectory, name);

				// Copying an item onto itself makes a ' - Copy' beside it; moving it onto itself does nothing.
				var samePath = string.Equals(sourceFull, target, StringComparison.OrdinalIgnoreCase);
				var sourceInfo = _fs.GetEntry(sourceFull);
				if (samePath)
				{
					if (move) { result.Skipped++; continue; }
					// For a copy onto itself, the target becomes "name - Copy" beside the source.
					target = DuplicateName(target);
				}

				var targetExists = _fs.FileExists(target) || _fs.DirectoryExists(target);

				// ----- Same-volume move fast path: rename the directory entry instead of recopying. --
				// Only when nothing is in the way; a collision goes through the plan and its prompts.
				if (move && !targetExists && _fs.IsSameVolume(sourceFull, targetDirectory))
				{
					relocate.Add((sourceFull, target, sourceInfo.IsDirectory));
					continue;
				}

				plan.Add(new(sourceFull, target, sourceInfo.IsDirectory, sourceInfo.IsLink, sourceInfo.Size, sourceInfo.ModifiedUtc, 0));

				if (sourceInfo.IsDirectory)
					ScanInto(plan, sourceFull, target, depth: 1, followLinks: !move, result, ct);
			}

			// These totals are recomputed from the finished plan and replace the running counts
			// ScanInto kept. Each relocation counts as one file, even a folder, and adds no bytes.
			_totalFiles = plan.Count(p => !p.IsDirectory) + relocate.Count;
			_totalBytes = plan.Where(p => !p.IsDirectory).Sum(p => p.Size);
			Publish(OperationPhase.Running);

			// Relocations run before the plan. They move no bytes, so only _doneFiles advances.
			foreach (var (source, target, isDir) in relocate)
			{
				ct.ThrowIfCancellationRequested();
				Publish(OperationPhase.Running, source, 0, 0);
				if (TryRun(source, result, ct, () =>
				{
					if (isDir) _fs.MoveDirectory(source, target);
					else _fs.MoveFile(source, target, overwrite: false);
				}))
				{
					result.TopLevelTargets.Add(target);
					result.TopLevel.Add((source, target, true));
					_doneFiles++;
				}
			}

			RunPlan(plan, move, result, ct);
		}
		catch (OperationCanceledException)
		{
			result.Cancelled = true;
		}
		catch (InvalidOperationException error)
		{
			// Only the into-itself check is expected here. Its message is recorded with an empty
			// path and nothing has been changed.
			result.Errors.Add(("", error.Message));
		}

		result.FilesDone = _doneFiles;
		result.BytesDone = _doneBytes;
		Publish(OperationPhase.Done);
		return result;
	}

	/// <summary>Walks the source tree once, planning as we go, so the total grows while the scan runs.</summary>
	void ScanInto(List<PlanItem> plan, string sourceDir, string targetDir, int depth, bool followLinks, OperationResult result, CancellationToken ct)
	{
		// This exception is not caught by TryRun or by Transfer, so an over-deep tree ends the
		// whole operation.
		if (depth > MaxDepth)
			throw new IOException($"Folder nesting deeper than {MaxDepth} levels at '{sourceDir}'.");

		IReadOnlyList<TreeEntry> entries = Array.Empty<TreeEntry>();
		// The folder's own plan item has already been added by the caller, so it stays planned
		// with unknown contents.
		if (!TryRun(sourceDir, result, ct, () => entries = _fs.ListDirectory(sourceDir)))
		{
			_unscanned.Add(sourceDir);
			return;
		}

		Publish(OperationPhase.Scanning, sourceDir);

		foreach (var entry in entries)
		{
			ct.ThrowIfCancellationRequested();

			var target = Path.Combine(targetDir, entry.Name);
			// Children carry their parent's depth plus one. Top-level items are 0, so the delete
			// ordering can rely on depth.
			plan.Add(new(entry.Path, target, entry.IsDirectory, entry.IsLink, entry.Size, entry.ModifiedUtc, depth));

			if (entry.IsDirectory)
			{
				// A directory link is descended only when links are followed; otherwise it is planned
				// as the link it is.
				if (followLinks || !entry.IsLink)
					ScanInto(plan, entry.Path, target, depth + 1, followLinks, result, ct);
			}

			if (!entry.IsDirectory)
			{
				_totalFiles++;
				_totalBytes += entry.Size;
			}
		}

		// Only the totals change here, so the pane sees them grow during the scan without losing
		// the other fields.
		_snapshot = _snapshot with { TotalFiles = _totalFiles, TotalBytes = _totalBytes };
	}

	FolderChoice FolderChoiceFor(PlanItem item, OperationResult result, CancellationToken ct)
	{
		// Cleared on every call so a name typed for an earlier folder is never reused.
		_folderNewName = null;

		// A configured policy answers without asking.
		switch (_options.Folders)
		{
			case FolderConflictPolicy.Merge: return FolderChoice.Merge;
			case FolderConflictPolicy.KeepBoth: return FolderChoice.KeepBoth;
			// A configured Replace maps to MergeReplace.
			case FolderConflictPolicy.Replace: return FolderChoice.MergeReplace;
			case FolderConflictPolicy.Skip: result.SkippedByRule++; return FolderChoice.Skip;
		}

		// An earlier 'apply to all' answers every later folder.
		if (_folderForAll is { } memoised)
		{
			if (memoised.Choice == FolderChoice.Skip) result.SkippedByRule++;
			return memoised.Choice;
		}

		// This blocks a thread-pool thread, since every public entry point runs through Task.Run.
		var decision = _prompt.ResolveFolderConflictAsync(item.Source, item.Target, ct).GetAwaiter().GetResult();
		if (decision.Choice == FolderChoice.Cancel)
			throw new OperationCanceledException();
		_folderNewName = decision.NewName;
		if (decision.ApplyToAll)
		{
			// One typed name can't serve every later folder, so an apply-to-all Rename is
			// remembered as KeepBoth with no name.
			_folderForAll = decision.Choice is FolderChoice.Rename
				? decision with { Choice = FolderChoice.KeepBoth, NewName = null }
				: decision;
		}
		return decision.Choice;
	}

	void Skip(PlanItem item, OperationResult result)
	{
		result.Skipped++;
		// Skipped bytes count as done so the progress total is still reached.
		_doneBytes += item.Size;
	}

	// --------------------------------------------------------------------------------------- delete

	OperationResult Recycle(IReadOnlyList<string> paths, CancellationToken ct)
	{
		var result = new OperationResult();
		StartClock();
		_totalFiles = paths.Count;

		try
		{
			foreach (var path in paths)
			{
				ct.ThrowIfCancellationRequested();
				Publish(OperationPhase.Running, path);
				// Paths are recycled one at a time so a failure prompts for, and affects, only
				// that item.
				if (TryRun(path, result, ct, () => _fs.Recycle(new[] { path })))
					_doneFiles++;
			}
		}
		catch (OperationCanceledException)
		{
			result.Cancelled = true;
		}

		result.FilesDone = _doneFiles;
		Publish(OperationPhase.Done);
		return result;
	}

	OperationResult DeletePermanently(IReadOnlyList<string> paths, CancellationToken ct)
	{
		var result = new OperationResult();
		StartClock();

		try
		{
			// Plan first so the total is real, then delete deepest-first: files, then folders by
			// descending depth. A folder isn't empty until its children are gone.
			var plan = new List<PlanItem>();
			foreach (var path in paths)
			{
				var full = Path.GetFullPath(path);
				var info = _fs.GetEntry(full);
				plan.Add(new(full, full, info.IsDirectory, info.IsLink, info.Size, info.ModifiedUtc, 0));

				// A directory link is removed as the link, never as the tree it points at.
				if (info.IsDirectory && !info.IsLink)
					ScanInto(plan, full, full, 1, followLinks: false, result, ct);
			}

			// A directory link is deleted as a single item, so it counts like a file. Plain
			// folders are not counted.
			_totalFiles = plan.Count(i => !i.IsDirectory) + plan.Count(i => i.IsDirectory && i.IsLink);
			_totalBytes = 0; // a delete counts items, not bytes
			Publish(OperationPhase.Running);

			var survivorFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in plan.Where(i => !i.IsDirectory))
			{
				ct.ThrowIfCancellationRequested();
				Publish(OperationPhase.Running, item.Source);

				if (TryRun(item.Source, result, ct, () => _fs.DeleteFile(item.Source)))
					_doneFiles++;
				else
					survivorFolders.Add(Path.GetDirectoryName(item.Source)!);
			}

			// Deepest first, then longer paths first at equal depth, so every child folder goes
			// before its parent.
			foreach (var dir in plan.Where(i => i.IsDirectory).OrderByDescending(i => i.Depth).ThenByDescending(i => i.Source.Length))
			{
				ct.ThrowIfCancellationRequested();

				// If any file under it survived, don't bother - Directory.Delete would throw _and_ we'd
				// double-report. The file's own error is already on record.
				var survivor = dir.IsLink ? null : survivorFolders.FirstOrDefault(f => IsSameOrInside(f, dir.Source));
				if (survivor is not null) continue;

				// A directory with a residual it couldn't enumerate is unknown, not empty, and
				// Directory.Delete(recursive: true) would descend into and delete it regardless - so
				// the earlier failure must outlive this branch.
				if (!dir.IsLink && _unscanned.Any(u => IsSameOrInside(u, dir.Source)))
					continue;

				// Only links count toward _doneFiles, matching how the total was computed.
				if (TryRun(dir.Source, result, ct, () => _fs.DeleteDirectory(dir.Source)) && dir.IsLink)
					_doneFiles++;
			}
		}
		catch (OperationCanceledException)
		{
			result.Cancelled = true;
		}

		result.FilesDone = _doneFiles;
		Publish(OperationPhase.Done);
		return result;
	}

	// ------------------------------------------------------------------------ plumbing

	ConflictDecision Ask(ConflictInfo info, CancellationToken ct)
		=> _prompt.ResolveConflictAsync(info, ct).GetAwaiter().GetResult();

	/// <summary>
	/// Runs one file operation, retrying transient failures under the configured policy before resorting to
	/// the user. A sharing collision is transient; a permission error is not - that goes straight to the
	/// prompt, where Retry means 'I've fixed it'.
	/// Returns <c>false</c> when the item was skipped or recorded as failed; throws
	/// <see cref="OperationCanceledException"/> when the user cancels the whole operation.
	/// </summary>
	bool TryRun(string path, OperationResult? result, CancellationToken ct, Action action)
	{
		var attempt = 0;
		while (true)
		{
			try { action(); return true; }
			catch (OperationCanceledException) { throw; }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// Only transient errors retry automatically, at most AutoRetries times per item.
				if (attempt < _options.AutoRetries && TransferOptions.IsTransient(ex))
				{
					attempt++;
					if (result is not null) result.Retries++;
					// A cancel during the wait is the user's decision too - honour it on the spot.
					if (ct.WaitHandle.WaitOne(_options.RetryDelay(attempt))) throw new OperationCanceledException(ct);
					continue;
				}

				// Only an apply-to-all Skip is remembered. Any other answer is asked again on the
				// next error.
				var choice = _errorForAll ?? _prompt.ResolveErrorAsync(path, ex, ct).GetAwaiter().GetResult() switch
				{
					{ ApplyToAll: true, Choice: ErrorChoice.Skip } decision => _errorForAll = ErrorChoice.Skip,
					var decision => decision.Choice,
				};

				switch (choice)
				{
					// attempt isn't reset, so automatic retries already used up stay used up.
					case ErrorChoice.Retry: continue;
					case ErrorChoice.Cancel: throw new OperationCanceledException();
				}

				// Skip reaches this point too, so a skipped item is still listed among the errors.
				result?.Errors.Add((path, ex.Message));
				if (result is not null && IsAccessDenied(ex))
					result.AccessDenied = true;
				return false;
			}
		}
	}

	/// <summary>Whether an exception means the item is off-limits rather than busy or broken.</summary>
	public static bool IsAccessDenied(Exception ex)
		=> ex is UnauthorizedAccessException || ex.HResult == E_ACCESSDENIED;

	void Publish(OperationPhase phase, string? current = null, long fileSize = 0, long fileDone = 0)
	{
		// The rate is finished bytes over *running* time - the pause is subtracted, or every operation
		// that crosses one reports that the computer has mysteriously slowed down.
		var running = _clock.Elapsed.TotalSeconds
			- Math.Max(0.0, TransferControl.PausedSeconds - _pausedAtStart);
		var done = _doneBytes + fileDone;
		var moved = done - _resumedBytes - _fileResumed; // a restart's free ride is not throughput
		// Below 0.25 s no rate is shown. Otherwise, for example, 10 MB done in 0.01 s would read
		// as 1 GB/s.
		var rate = running > 0.25 && moved > 0 ? Math.Max(0, moved) / running : 0;
		_snapshot = new(phase, _totalFiles, _totalBytes, _doneFiles, done, current, fileSize, fileDone, rate);
	}

	/// <summary>
	/// " (2)" etc. appended before the extension.
	///
	/// For a folder, '.' is part of the name: " (2)" goes after the whole name, not before a
	/// mistaken extension.
	/// </summary>
	public string UniqueName(string path)
	{
		var parent = Path.GetDirectoryName(path)!;
		var ext = Path.GetExtension(path);
		var baseName = Path.GetFileNameWithoutExtension(path);
		// A name whose only dot leads it, such as ".env", has no extension.
		if (_fs.DirectoryExists(path) || baseName.Length == 0)
		{
			baseName = Path.GetFileName(path);
			ext = "";
		}

		// Numbering starts at 2: "report.txt" becomes "report (2).txt", then "report (3).txt".
		for (var n = 2; ; n++)
		{
			var candidate = Path.Combine(parent, $"{baseName} ({n}){ext}");
			if (!_fs.FileExists(candidate) && !_fs.DirectoryExists(candidate))
				return candidate;
		}
	}

	public string DuplicateName(string path)
	{
		var parent = Path.GetDirectoryName(path)!;
		// A name whose only dot leads it, such as ".env", has no extension.
		var whole = _fs.DirectoryExists(path) || Path.GetFileNameWithoutExtension(path).Length == 0;
		var ext = whole ? "" : Path.GetExtension(path);
		var baseName = whole ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);

		for (var n = 1; ; n++)
		{
			// "report.txt" becomes "report - Copy.txt", then "report - Copy (2).txt". A folder
			// "v1.2" becomes "v1.2 - Copy".
			var candidate = Path.Combine(parent, $"{baseName} - Copy" + (n == 1 ? "" : $" ({n})") + ext);
			if (!_fs.FileExists(candidate) && !_fs.DirectoryExists(candidate))
				return candidate;
		}
	}

	/// <summary>True when <paramref name="path"/> is <paramref name="folder"/> itself or inside it.</summary>
	public static bool IsSameOrInside(string path, string folder)
	{
		// The separator is appended so "C:\foo" matches "C:\foo\bar" but not "C:\foobar".
		var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		var parent = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		return full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>What the walk decided about one entry: where it lands, and how to put it there.</summary>
	sealed record PlanItem(string Source, string Target, bool IsDirectory, bool IsLink, long Size, DateTime ModifiedUtc, int Depth);
}
