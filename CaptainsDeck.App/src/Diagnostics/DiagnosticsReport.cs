using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CaptainsDeck.App.Controls;
using CaptainsDeck.Core.Diagnostics;

namespace CaptainsDeck.App.Diagnostics;

/// <summary>
/// Support diagnostics: a report a captain can send to the support desk by mail.
/// </summary>
public static class DiagnosticsReport
{
  /// <summary>The support desk the report is addressed to.</summary>
  public const string SupportAddress = "support@cydevan.example";

  /// <summary>How much of each log goes into a report.</summary>
  private const int LogLines = 300;

  /// <summary>
  /// The diagnostic report: versions, the window's state and the tail of the app's logs, with
  /// user names, paths, servers and addresses masked. It is shown first; Save… writes it to the
  /// Documents folder, selects it in Explorer and starts a mail to support to attach it to.
  /// </summary>
  public static async Task CreateAsync(MainWindow window)
  {
    string id = System.DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
    var about = new StringBuilder()
      .AppendLine("Captain's Deck " + window.Updates.CurrentVersion + (window.Updates.IsInstalled ? "" : " (not installed)"))
      .AppendLine(RuntimeInformation.OSDescription + " · " + RuntimeInformation.OSArchitecture + " · .NET " + System.Environment.Version)
      .AppendLine("License: " + window.License.Describe())
      .AppendLine("Theme: " + window.Themes.Current.Def.Name + " · list: " + window.CurrentListImpl)
      .AppendLine(window.Ops.DescribeJobs())
      .ToString();
    string text = await Task.Run(() =>
    {
      var sb = new StringBuilder(about);
      foreach (string log in new[] { "app.log", "crash.log" })
      {
        sb.AppendLine().AppendLine("---- " + log + " (last lines) ----");
        string path = Path.Combine(AppLog.Directory, log);
        try { sb.AppendJoin(System.Environment.NewLine, File.Exists(path) ? File.ReadLines(path).TakeLast(LogLines) : ["(none)"]).AppendLine(); }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException) { sb.AppendLine("(couldn't be read: " + ex.Message + ")"); }
      }
      return Redactor.Redact(sb.ToString(),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), System.Environment.UserName);
    });
    await window.Dialogs.ShowReportAsync(new ReportSpec("Diagnostic report " + id, text)
    {
      Note = "This is all a report holds: names, paths, servers and addresses are masked. Save… writes it to Documents and starts a mail to " + SupportAddress + " to attach it to.",
      Save = async report =>
      {
        string file = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "CaptainsDeck-diagnostics-" + id + ".txt");
        await File.WriteAllTextAsync(file, report);
        AppLog.Info("diagnostics: report written");
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = false }); }
        catch (System.ComponentModel.Win32Exception ex) { AppLog.Info("diagnostics: explorer: " + ex.Message); }
        OpenMail(id);
        return file;
      },
    });
  }

  /// <summary>Opens a new mail to support with subject and body filled in; the captain attaches the report file.</summary>
  private static void OpenMail(string id)
  {
    // EscapeDataString percent-encodes spaces and CRLF so they survive inside the mailto URI.
    string subject = System.Uri.EscapeDataString("Captain's Deck for Windows: diagnostic report " + id);
    string body = System.Uri.EscapeDataString("What happened, and what did you expect?\r\n\r\n\r\n(Please attach CaptainsDeck-diagnostics-" + id + ".txt: it is selected in the Explorer window that just opened.)\r\n");
    string uri = $"mailto:{SupportAddress}?subject={subject}&body={body}";
    try
    {
      // UseShellExecute hands the mailto URI to the default mail handler; Process.Start cannot
      // launch a URI without it.
      Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }
    catch (System.ComponentModel.Win32Exception ex)
    {
      // A failure to open mail is logged, not thrown, so the caller carries on.
      AppLog.Info("diagnostics: mail: " + ex.Message);
    }
  }
}
