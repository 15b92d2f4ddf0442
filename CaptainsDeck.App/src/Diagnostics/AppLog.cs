using System.IO;
using System.Text;

namespace CaptainsDeck.App.Diagnostics;

/// <summary>
/// Tiny append-only log used by the bench runner and crash capture.
/// </summary>
public static class AppLog
{
  private static readonly object Gate = new();
  /// <summary>
  /// Resolved once, on first use of AppLog; a whitespace-only CD_AGENT_DIR counts as unset.
  /// </summary>
  public static string Directory { get; } = ResolveDirectory();
  private static string ResolveDirectory()
  {
    // CD_AGENT_DIR relocates the log directory.
    string? dir = System.Environment.GetEnvironmentVariable("CD_AGENT_DIR");
    if (string.IsNullOrWhiteSpace(dir))
      dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CaptainsDeck", "logs");
    // CreateDirectory does nothing if the directory already exists, so startup can always call it.
    System.IO.Directory.CreateDirectory(dir);
    return dir;
  }
  public static void Append(string file, string line)
  {
    try
    {
      // Serializes appends so lines from different threads never interleave within a file.
      lock (Gate)
        File.AppendAllText(Path.Combine(Directory, file), $"{System.DateTime.Now:HH:mm:ss.fff} {line}{System.Environment.NewLine}", Encoding.UTF8);
    }
    catch (IOException) { }
  }
  /// <summary>Appends a breadcrumb line to app.log.</summary>
  public static void Info(string line) => Append("app.log", line);
  /// <summary>
  /// Exception.ToString() includes the stack trace and inner exceptions.
  /// </summary>
  public static void Crash(string where, System.Exception ex) => Append("crash.log", $"[{where}] {ex}");
  /// <summary>Overwrites a small report artifact (e.g. bench-latest.txt) in the log directory.</summary>
  public static void Write(string file, string content)
  {
    // Whole-file overwrite; only IOException is swallowed, so logging never fails the caller on a
    // locked or full disk.
    try { File.WriteAllText(Path.Combine(Directory, file), content, Encoding.UTF8); }
    catch (IOException) { }
  }
}
