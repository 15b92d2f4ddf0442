using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CaptainsDeck.Core.Packing;

/// <summary>Drives 7-Zip's console program for packing encrypted archives and reading the progress line.</summary>
public static partial class SevenZipCli
{
    /// <summary>The 7-Zip install's console program, or null when 7-Zip isn't installed.</summary>
    public static string? Find()
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            // A special folder that doesn't exist on this system comes back empty and is skipped.
            if (string.IsNullOrEmpty(root)) continue;
            var candidate = Path.Combine(root, "7-Zip", "7z.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Packs <paramref name="sources"/> — files and folders of one directory — into a .7z at
    /// <paramref name="target"/>. A <paramref name="password"/> turns on encryption with encrypted names (header
    /// encryption too). Progress reads 7-Zip's console percentages; cancellation kills the process and removes
    /// the partial archive. Throws if 7-Zip fails.</summary>
    public static void Create(string exe, IReadOnlyList<string> sources, string target,
        Action<int>? percent, CancellationToken ct, int level = 5, string? password = null)
    {
        // An empty password counts as none, so no -p switch and no encryption.
        if (string.IsNullOrEmpty(password)) password = null;
        // A password made only of printable ASCII goes through 7-Zip's stdin prompt; any other goes on the
        // command line.
        bool passwordOverStdin = password is not null && password.All(c => c is >= (char)0x20 and <= (char)0x7E);
        // TrimEnd lets "C:\Data\Logs\" give the parent "C:\Data", as "C:\Data\Logs" does. A drive
        // root has no parent, so it ends in the throw. An empty list fails at sources[0].
        var dir = Path.GetDirectoryName(Path.GetFullPath(sources[0]).TrimEnd('\\')) ?? throw new InvalidOperationException("Can't pack a drive root with 7-Zip here");
        // Names go to 7-Zip relative to one working folder, so every source must share the first
        // one's parent. The comparison ignores case, as Windows paths do.
        if (sources.Any(s => !string.Equals(Path.GetDirectoryName(Path.GetFullPath(s).TrimEnd('\\')), dir, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The items must be in one folder");

        // 7-Zip writes to a partial name beside the target, which is moved into place only on success.
        var temp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".cd-partial.7z";
        var psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = passwordOverStdin };
        // -bsp1 keeps the percentages coming on stdout; -bso0 silences other output, -bse2 sends errors to stderr.
        foreach (var a in new[] { "a", "-t7z", "-bsp1", "-bso0", "-bse2", "-y", "-snl", $"-mx={Math.Clamp(level, 0, 9)}" })
            psi.ArgumentList.Add(a);
        if (password is not null)
        {
            // A bare "-p" makes 7-Zip ask on stdin, which keeps the password out of the argument
            // list.
            psi.ArgumentList.Add(passwordOverStdin ? "-p" : "-p" + password);
            psi.ArgumentList.Add("-mhe=on");   // headers too, so names stay hidden
        }
        psi.ArgumentList.Add(temp);
        // "--" ends switch parsing, so a source whose name starts with "-" is still read as a
        // file.
        psi.ArgumentList.Add("--");
        // Each source goes by its own name relative to the working folder; folders are packed with their trees.
        foreach (var s in sources)
            psi.ArgumentList.Add(Path.GetFileName(Path.GetFullPath(s).TrimEnd('\\')));

        using var p = Process.Start(psi) ?? throw new IOException("Couldn't start 7-Zip");
        if (passwordOverStdin)
        {
            // 7-Zip prompts for the password and then its confirmation.
            p.StandardInput.Write(password + "\n" + password + "\n");
            // Closing stdin ends the input, so 7-Zip isn't left waiting for more.
            p.StandardInput.Close();
        }
        // Cancellation kills the whole process tree.
        var reg = ct.Register(() => { try { p.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
        try
        {
            // stderr is drained by callback so a full pipe can't stall 7-Zip while the stdout loop runs; the first
            // few thousand characters are kept for the error message.
            var errors = new StringBuilder();
            p.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } s && errors.Length < 4000) errors.AppendLine(s); };
            p.BeginErrorReadLine();

            // Reads chunks rather than lines: 7-Zip's progress rewrite ends in CR without LF. The last percent in
            // the buffer is reported, and the buffer is trimmed so each match stays cheap.
            try
            {
                var chunk = new char[256];
                var buf = new StringBuilder();
                int n;
                while ((n = p.StandardOutput.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // A cancel seen between reads takes the cleanup path below instead of parsing
                    // further.
                    ct.ThrowIfCancellationRequested();
                    buf.Append(chunk, 0, n);
                    var ms = Percent().Matches(buf.ToString());
                    if (ms.Count > 0 && percent is not null)
                        percent(int.Parse(ms[^1].Groups[1].Value, CultureInfo.InvariantCulture));
                    // Once past 512 characters only the last 64 are kept, so a percentage split
                    // across two reads (such as "4" then "2%") still matches. A 600-character
                    // buffer drops its first 536.
                    if (buf.Length > 512) buf.Remove(0, buf.Length - 64);
                }
                // Waiting without a timeout also lets the stderr callbacks finish before errors is
                // read.
                p.WaitForExit();
            }
            catch (OperationCanceledException)
            {
                // Kill and reap the process tree, remove the partial archive, then rethrow.
                try { p.Kill(true); p.WaitForExit(5000); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                TryDelete(temp);
                throw;
            }

            // A cancel that races the process's exit can read back a clean code with an incomplete archive —
            // never promote one.
            if (ct.IsCancellationRequested) { TryDelete(temp); ct.ThrowIfCancellationRequested(); }
            // Code 1 is a warning; anything above it is a failure.
            if (p.ExitCode > 1) { TryDelete(temp); throw new IOException($"7-Zip stopped (code {p.ExitCode}). {errors.ToString().Trim()}"); }
            // This replaces any existing target, and it is reached only on exit code 0 or 1.
            File.Move(temp, target, true);
        }
        finally { reg.Dispose(); }
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    [GeneratedRegex(@"(\d{1,3})%")]
    private static partial Regex Percent();
}
