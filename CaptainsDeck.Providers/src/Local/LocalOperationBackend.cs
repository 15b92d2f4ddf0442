using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using CaptainsDeck.Core.IO;
using CaptainsDeck.Core.Operations;

namespace CaptainsDeck.Providers.Local;

/// <summary>
/// The machine's own filesystem (<see cref="IOperationBackend"/>).
/// </summary>
/// <remarks>
/// Copying uses CopyFileEx rather than <see cref="FileStream"/>, so the progress reads the copy *in progress*;
/// a stream-based copy is used only off Windows and for resumable copies.
/// </remarks>
public sealed class LocalOperationBackend : IOperationBackend
{
    public nint OwnerWindow { get; set; }
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// FileInfo for a file, DirectoryInfo for a directory - one overload resolution here instead of one per
    /// caller. Throws FileNotFoundException for a path that doesn't exist.
    /// </summary>
    public TreeEntry GetEntry(string path)
    {
        // Directory is tested first and anything else is tried as a file, so a path that is
        // neither ends at the throw below.
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException($"'{path}' no longer exists.", path);
        }
        return ToEntry(info);
    }

    /// <summary>One level, both kinds.</summary>
    public IReadOnlyList<TreeEntry> ListDirectory(string directory) => new DirectoryInfo(directory)
        .EnumerateFileSystemInfos("*", new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,   // hidden/system are content, not invisible
            IgnoreInaccessible = false,               // probing should be told "no", not "empty"
            RecurseSubdirectories = false,
        })
        .Select(ToEntry)
        .ToList();

    // Attributes.Directory is populated on both FileInfo and DirectoryInfo, so the TreeEntry.IsDirectory
    // contract holds without constructing a DirectoryInfo per child.
    private static TreeEntry ToEntry(FileSystemInfo i) => new(
        i.FullName,
        i.Name,
        IsDirectory: (i.Attributes & FileAttributes.Directory) != 0,
        IsLink: (i.Attributes & FileAttributes.ReparsePoint) != 0,
        Size: (i.Attributes & FileAttributes.Directory) == 0 && i is FileInfo f ? f.Length : 0,
        ModifiedUtc: i.LastWriteTimeUtc);

    // GetPathRoot, not "same first letter": \\a and \\b are different volumes.
    public bool IsSameVolume(string pathA, string pathB) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(pathA)), Path.GetPathRoot(Path.GetFullPath(pathB)), StringComparison.OrdinalIgnoreCase);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// Hold a partial copy on disk so an interrupted one continues instead of restarting. Off by default.
    /// </summary>
    public bool ResumeInterrupted { get; set; }

    /// <summary>
    /// Without resumedFrom, resume offsets are not reported to the caller.
    /// </summary>
    public void CopyFile(string source, string target, bool overwrite, Action<long, long>? progress, CancellationToken ct) =>
        CopyFile(source, target, overwrite, progress, ct, null);

    public void CopyFile(string source, string target, bool overwrite, Action<long, long>? progress, CancellationToken ct, Action<long>? resumedFrom)
    {
        // Only files large enough to be worth the partial file and its stamp take the resumable path.
        if (ResumeInterrupted && new FileInfo(source).Length >= ResumeMinimumBytes)
        {
            ResumableCopy(source, target, overwrite, progress, ct, resumedFrom);
            return;
        }

        // Never an OS copy off Windows: CopyFileEx does not exist there.
        if (!OperatingSystem.IsWindows())
        {
            StreamCopy(source, target, overwrite, progress, ct);
            return;
        }

        // CopyFileEx refuses to overwrite a read-only target.
        if (overwrite && File.Exists(target))
        {
            ClearReadOnly(target);
        }

        int cancel = 0;
        long lastTransferred = 0;
        CopyProgressRoutine routine = (total, transferred, _, _, _, _, _, _, _) =>
        {
            if (ct.IsCancellationRequested)
            {
                return ProgressCancel;
            }
            progress?.Invoke(transferred, total);

            // Shape *inside* the kernel's own copy: the delta since this callback last ran is what just
            // landed in `target`; a pause here holds the next byte as well.
            try
            {
                // lastTransferred starts at 0, so the first callback's delta is its whole
                // transferred count. Pacing is charged per chunk the kernel reports.
                TransferControl.Wait(transferred - lastTransferred, ct);
            }
            catch (OperationCanceledException)
            {
                return ProgressCancel;
            }
            lastTransferred = transferred;
            return ProgressContinue;
        };

        // COPY_FILE_FAIL_IF_EXISTS: never clobber behind the back of the conflict policy.
        bool ok = CopyFileExW(Long(source), Long(target), routine, nint.Zero, ref cancel, overwrite ? 0 : CopyFileFailIfExists);
        // Read straight after the call, before any other interop can replace the last error.
        int err = ok ? 0 : Marshal.GetLastPInvokeError();
        GC.KeepAlive(routine); // the delegate must outlive the P/Invoke

        if (ok)
        {
            return;
        }
        // Returning 1 from the routine makes CopyFileEx fail with ErrorRequestAborted. The token
        // is tested as well, so a cancellation reported under another code still ends as
        // OperationCanceledException.
        if (err == ErrorRequestAborted || ct.IsCancellationRequested)
        {
            TryDelete(target); // a cancelled copy leaves a partial file behind
            throw new OperationCanceledException(ct);
        }
        throw ToException(err, source, target);
    }

    // ─────────────────────────────────────────────────────────────
    //  Copy engine
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// The platform copy off Windows, through streams.
    /// </summary>
    private static void StreamCopy(string source, string target, bool overwrite, Action<long, long>? progress, CancellationToken ct)
    {
        try
        {
            using FileStream src = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            using FileStream dst = new(target, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);

            byte[] buffer = new byte[1024 * 1024];
            long total = src.Length;
            long done = 0;
            int read;
            while ((read = src.Read(buffer)) > 0)
            {
                // Checked after each read and before its write, so a cancelled copy never writes
                // that buffer. The partial target is then deleted below.
                ct.ThrowIfCancellationRequested();
                dst.Write(buffer, 0, read);
                done += read;
                progress?.Invoke(done, total);

                // A pause between buffers.
                TransferControl.Wait(read, ct);
            }
        }
        catch (OperationCanceledException)
        {
            TryDelete(target);
            throw;
        }
        // Reached only after a full copy, so a cancelled copy never gets the source's time.
        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
    }

    public const string PartSuffix = ".cdpart";

    /// <summary>
    /// Below this a copy is fast to redo: the kernel copy runs and a retry re-copies.
    /// </summary>
    public long ResumeMinimumBytes { get; set; } = 8 * 1024 * 1024;

    private void ResumableCopy(string source, string target, bool overwrite, Action<long, long>? progress, CancellationToken ct, Action<long>? resumedFrom = null)
    {
        if (!overwrite && File.Exists(target))
        {
            // Uses code 80, the same code ToException maps to "already exists". It is checked
            // before the partial or its stamp is touched.
            throw new IOException($"'{Path.GetFileName(target)}' already exists.", 80);
        }

        string partial = target + PartSuffix;
        string info = partial + ".info";

        FileInfo sourceInfo = new(source);
        string stamp = $"{sourceInfo.Length}|{sourceInfo.LastWriteTimeUtc.Ticks}";
        long resume = 0;
        try
        {
            // The stamp is the source's length and last-write ticks. A source changed since the
            // partial was written never resumes, and a missing or unreadable .info file starts the
            // copy from 0.
            if (File.Exists(partial) && File.Exists(info) && File.ReadAllText(info).Trim() == stamp)
            {
                // Resume on a whole-megabyte boundary, one megabyte back from the end of the partial.
                long partialLength = new FileInfo(partial).Length;
                // A partial longer than the source cannot be a prefix of it, so resume stays 0.
                if (partialLength <= sourceInfo.Length)
                {
                    // Resume is one megabyte back from the end of the partial, rounded down to a
                    // whole megabyte. A 5.5 MiB partial (5,767,168 bytes) gives 5,767,168 −
                    // 1,048,576 = 4,718,592, which rounds down to 4,194,304 (4 MiB). Any partial
                    // under 2 MiB rounds to 0 and the copy starts over.
                    resume = Math.Max(0, partialLength - 1024 * 1024) / (1024 * 1024) * (1024 * 1024);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            resume = 0;
        }

        // Starting over writes the new stamp before any byte lands, so the .info file always
        // describes the source its partial belongs to.
        if (resume == 0)
        {
            File.WriteAllText(info, stamp);
        }

        using (FileStream src = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
        using (FileStream dst = new(partial, resume > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
        {
            src.Position = resume;
            // Pin the length before writing: bytes past the resume point are rewritten, not trusted.
            dst.SetLength(resume);
            dst.Position = resume;
            byte[] buffer = new byte[1024 * 1024];
            long total = sourceInfo.Length;
            long done = resume;
            if (resume > 0)
            {
                resumedFrom?.Invoke(resume);
                progress?.Invoke(done, total);
            }

            int read;
            while ((read = src.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                dst.Write(buffer, 0, read);
                done += read;
                progress?.Invoke(done, total);

                // A pause between buffers.
                TransferControl.Wait(read, ct);
            }
            // The data is forced to the device before the rename publishes it under the target
            // name.
            dst.Flush(flushToDisk: true);
        }

        // Timestamps before the rename, so the target lands with the source's times.
        File.SetCreationTimeUtc(partial, sourceInfo.CreationTimeUtc);
        File.SetLastWriteTimeUtc(partial, sourceInfo.LastWriteTimeUtc);
        if (File.Exists(target))
        {
            ClearReadOnly(target);
        }
        File.Move(partial, target, overwrite: true);
        File.SetAttributes(target, sourceInfo.Attributes);
        // The .info file is removed only after the rename. A cancellation or exception before this
        // point leaves both the partial and its stamp, so the next attempt can resume.
        TryDelete(info);
    }

    public void MoveFile(string source, string target, bool overwrite)
    {
        if (overwrite && File.Exists(target))
        {
            ClearReadOnly(target);
        }
        File.Move(source, target, overwrite);
    }

    public void MoveDirectory(string source, string target) => Directory.Move(source, target);

    public void DeleteFile(string path)
    {
        // GetAttributes throws for a missing path, so unlike File.Delete, deleting a missing file
        // is an error here.
        ClearReadOnly(path);
        File.Delete(path);
    }

    public void DeleteDirectory(string path)
    {
        // Directory.Delete refuses a read-only directory.
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        // Non-recursive, so only an empty directory is removed and the caller must delete its
        // contents first. A non-empty directory throws IOException.
        Directory.Delete(path, recursive: false);
    }

    // ─────────────────────────────────────────────────────────────
    //  Recycle bin
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// True when <paramref name="path"/> can be recycled: it is on a fixed local drive. UNC paths and
    /// paths that can't be classified are not recyclable.
    /// </summary>
    public bool CanRecycle(string path)
    {
        // Recycle works only through the Windows shell, so elsewhere nothing can be recycled and
        // callers delete instead.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return false;
            }
            // Removable, network and optical drives answer false.
            return new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when this account cannot create a file in the folder that holds <paramref name="path"/>.
    /// </summary>
    private static bool IsProtectedFolderOf(string path)
    {
        // TrimEnd makes a folder path with a trailing separator yield its parent, so C:\a\b\ gives
        // C:\a. A drive root trims to C:, which has no parent, so it answers false.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('\\'));
        if (folder is null)
        {
            return false;
        }
        try
        {
            // DeleteOnClose, so a probe that did land leaves nothing behind.
            using FileStream probe = File.Create(Path.Combine(folder, ".cd-probe-" + Guid.NewGuid().ToString("N")), 1, FileOptions.DeleteOnClose);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (IOException)
        {
            // Full, read-only medium, folder gone - none of which is a permission answer.
            return false;
        }
    }

    /// <summary>
    /// Hand paths to the OS Recycle Bin. One shell call for the whole batch.
    /// </summary>
    public void Recycle(IReadOnlyList<string> paths)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Recycle Bin is Windows-only.");
        }

        // pFrom is a double-NUL-terminated char list of absolute paths.
        string from = string.Join('\0', paths.Select(Path.GetFullPath)) + '\0';

        Exception? failure = null;
        // The shell call runs on its own STA thread because the shell's COM objects need a
        // single-threaded apartment. Its exceptions are caught and rethrown on the calling thread
        // after Join.
        Thread thread = new(() =>
        {
            try
            {
                ShFileOpStruct op = new()
                {
                    hwnd = OwnerWindow,
                    wFunc = FoDelete,
                    pFrom = from,
                    fFlags = FofAllowUndo | FofNoConfirmation | FofNoErrorUi | FofSilent | FofWantNukeWarning
                };
                int result = SHFileOperationW(ref op);

                // 5 (access denied) and 0x78 (access to the source denied) are the shell refusing the path.
                bool refused = result is 5 or 0x78;
                // The folder probe runs only when the call failed or was aborted and at least one
                // path still exists.
                if (!refused && (result != 0 || op.fAnyOperationsAborted) && paths.Any(p => File.Exists(p) || Directory.Exists(p)))
                {
                    // A failure that left items in place under a folder this account cannot write to is
                    // the same refusal.
                    refused = paths.Any(IsProtectedFolderOf);
                }

                if (refused)
                {
                    failure = new UnauthorizedAccessException($"Access to the path '{paths[0]}' is denied.");
                }
                else if (op.fAnyOperationsAborted)
                {
                    failure = new IOException("Deleting was cancelled.");
                }
                else if (result != 0)
                {
                    failure = new IOException($"Couldn't move to the Recycle Bin (shell error 0x{result:X}).");
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (failure is not null)
        {
            throw failure;
        }
    }

    // ───────────────────────── helpers ─────────────────────────

    /// <summary>Long-path the MAX_PATH limit without disturbing short ones.</summary>
    private static string Long(string path)
    {
        path = Path.GetFullPath(path);
        // Paths under 248 characters, and paths already carrying \\?\, pass through unchanged.
        if (path.Length < 248 || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return path;
        }
        // A long \\srv\share\dir becomes \\?\UNC\srv\share\dir, and a long C:\dir becomes
        // \\?\C:\dir.
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }

    /// <summary>Clears the read-only attribute so the file can be overwritten or deleted.</summary>
    private static void ClearReadOnly(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>Cleanup of a partial target; never allowed to mask the error that got us here.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A Win32 code rendered as the exception .NET would have thrown - callers catch these by type.
    /// </summary>
    private static Exception ToException(int err, string source, string target) =>
        err switch
        {
            2 => new FileNotFoundException($"{new Win32Exception(err).Message} ({source})", source),
            3 => new DirectoryNotFoundException($"{new Win32Exception(err).Message} ({target})"),
            5 => new UnauthorizedAccessException($"{new Win32Exception(err).Message} ({target})"),
            32 or 33 => new IOException($"The file is in use by another program. ({source})", err),
            80 or 183 => new IOException($"'{Path.GetFileName(target)}' already exists.", err),
            112 => new IOException("There is not enough space on the disk.", err),
            _ => new IOException($"{new Win32Exception(err).Message} ({source})", err)
        };

    // ───────────────────────── Native interop ─────────────────────────

    private const uint CopyFileFailIfExists = 0x0001;
    private const uint ProgressContinue = 0;
    private const uint ProgressCancel = 1;
    private const int ErrorRequestAborted = 1235;
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;
    private const ushort FofWantNukeWarning = 0x4000;

    private delegate uint CopyProgressRoutine(
        long totalFileSize, long totalBytesTransferred, long streamSize, long streamBytesTransferred,
        uint streamNumber, uint callbackReason, nint sourceFile, nint destinationFile, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CopyFileExW(
        string lpExistingFileName, string lpNewFileName,
        CopyProgressRoutine? lpProgressRoutine, nint lpData,
        ref int pbCancel, uint dwCopyFlags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOpStruct lpFileOp);
}
