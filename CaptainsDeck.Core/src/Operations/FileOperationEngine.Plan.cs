namespace CaptainsDeck.Core.Operations;

public sealed partial class FileOperationEngine
{
	/// <summary>
	/// Carries out a planned copy or move. Folders come before their contents in the plan, so each
	/// folder's conflict is settled (merge, skip, keep both, rename) before any of its files land.
	/// </summary>
	void RunPlan(List<PlanItem> plan, bool move, OperationResult result, CancellationToken ct)
	{
		// Where each planned folder really landed; a renamed or kept-both folder takes its contents along.
		var landed = new Dictionary<string, string>(StringComparer.Ordinal);
		// Source folders something was left behind in (a skip, an error); a move must not delete them.
		var leftBehind = new List<string>();
		var skippedFolders = new List<string>();
		_replaceInside.Clear();

		foreach (var item in plan)
		{
			ct.ThrowIfCancellationRequested();
			if (skippedFolders.Any(f => IsSameOrInside(item.Source, f)))
			{
				if (!item.IsDirectory) Skip(item, result);
				continue;
			}

			var parent = Path.GetDirectoryName(item.Target)!;
			var target = landed.TryGetValue(parent, out var newParent) ? Path.Combine(newParent, Path.GetFileName(item.Target)) : item.Target;
			var existed = _fs.FileExists(target) || _fs.DirectoryExists(target);

			if (item.IsDirectory && !(move && item.IsLink))
			{
				if (existed)
				{
					switch (FolderChoiceFor(item with { Target = target }, result, ct))
					{
						case FolderChoice.Skip:
							skippedFolders.Add(item.Source);
							leftBehind.Add(item.Source);
							continue;
						case FolderChoice.KeepBoth:
						case FolderChoice.Rename:
							target = _folderNewName is { Length: > 0 } name ? Path.Combine(Path.GetDirectoryName(target)!, name) : UniqueName(target);
							existed = _fs.FileExists(target) || _fs.DirectoryExists(target);
							break;
						case FolderChoice.MergeReplace:
							_replaceInside.Add(target);
							break;
					}
				}
				var folder = target;
				if (!existed && !TryRun(item.Source, result, ct, () => _fs.CreateDirectory(folder)))
				{
					skippedFolders.Add(item.Source);
					leftBehind.Add(item.Source);
					continue;
				}
				landed[item.Target] = target;
				if (_unscanned.Contains(item.Source)) leftBehind.Add(item.Source);
				Landed(item, target, existed, result);
				continue;
			}

			Publish(OperationPhase.Running, item.Source, item.Size, 0);
			var overwrite = false;
			if (existed)
			{
				string? newName = null;
				var choice = _replaceInside.Any(f => IsSameOrInside(target, f)) ? ConflictChoice.Overwrite
					: FileChoiceFor(item, target, result, ct, out newName);
				switch (choice)
				{
					case ConflictChoice.Skip:
						Skip(item, result);
						leftBehind.Add(item.Source);
						continue;
					case ConflictChoice.KeepBoth:
					case ConflictChoice.Rename:
						target = newName is { Length: > 0 } ? Path.Combine(Path.GetDirectoryName(target)!, newName) : UniqueName(target);
						existed = _fs.FileExists(target) || _fs.DirectoryExists(target);
						overwrite = existed;
						break;
					default:
						overwrite = true;
						break;
				}
			}

			var to = target;
			var ok = TryRun(item.Source, result, ct, () =>
			{
				_fileResumed = 0;
				if (move && item.IsLink && item.IsDirectory) _fs.MoveDirectory(item.Source, to);
				else if (move && _fs.IsSameVolume(item.Source, to)) _fs.MoveFile(item.Source, to, overwrite);
				else
				{
					_fs.CopyFile(item.Source, to, overwrite, (done, total) => Publish(OperationPhase.Running, item.Source, total, done), ct,
						resumed => _fileResumed = resumed);
					// A cross-volume move is a copy, then the source goes once the copy is whole.
					if (move) _fs.DeleteFile(item.Source);
				}
			});
			_resumedBytes += _fileResumed;
			_fileResumed = 0;
			_doneBytes += item.Size;
			if (!ok)
			{
				leftBehind.Add(item.Source);
				continue;
			}
			_doneFiles++;
			Landed(item, target, existed, result);
		}

		if (!move) return;
		// The emptied source folders go last, deepest first, unless something stayed behind in them.
		foreach (var dir in plan.Where(i => i.IsDirectory && !i.IsLink).OrderByDescending(i => i.Depth).ThenByDescending(i => i.Source.Length))
		{
			ct.ThrowIfCancellationRequested();
			if (leftBehind.Any(l => IsSameOrInside(l, dir.Source))) continue;
			TryRun(dir.Source, result, ct, () => _fs.DeleteDirectory(dir.Source));
		}
	}

	/// <summary>Records an item that landed; see <see cref="OperationResult.TopLevel"/>.</summary>
	static void Landed(PlanItem item, string target, bool existed, OperationResult result)
	{
		result.TopLevel.Add((item.Source, target, item.Depth == 0 && !existed));
		if (item.Depth == 0) result.TopLevelTargets.Add(target);
	}

	/// <summary>A colliding file's fate: the configured policy, an earlier 'apply to all', or the prompt.</summary>
	ConflictChoice FileChoiceFor(PlanItem item, string target, OperationResult result, CancellationToken ct, out string? newName)
	{
		newName = null;
		var existing = _fs.GetEntry(target);
		switch (_options.Files)
		{
			case ConflictPolicy.Overwrite: return ConflictChoice.Overwrite;
			case ConflictPolicy.KeepBoth: return ConflictChoice.KeepBoth;
			case ConflictPolicy.Skip: result.SkippedByRule++; return ConflictChoice.Skip;
			case ConflictPolicy.OverwriteIfNewer:
				if (item.ModifiedUtc > existing.ModifiedUtc) return ConflictChoice.Overwrite;
				result.SkippedByRule++;
				return ConflictChoice.Skip;
		}

		var asked = _conflictForAll is null;
		var decision = _conflictForAll ?? Ask(new ConflictInfo(item.Source, item.Size, item.ModifiedUtc, target, existing.Size, existing.ModifiedUtc), ct);
		if (decision.Choice == ConflictChoice.Cancel)
			throw new OperationCanceledException();
		if (asked) newName = decision.NewName;
		if (asked && decision.ApplyToAll)
		{
			// A typed name serves one file only; later files keep both under a numbered name.
			_conflictForAll = decision.Choice is ConflictChoice.Rename or ConflictChoice.KeepBoth
				? decision with { Choice = ConflictChoice.KeepBoth, NewName = null }
				: decision;
		}

		if (decision.Choice == ConflictChoice.OverwriteIfNewer && item.ModifiedUtc <= existing.ModifiedUtc)
			return ConflictChoice.Skip;
		return decision.Choice;
	}
}
