using System.Diagnostics;

namespace CaptainsDeck.App.Diagnostics;

/// <summary>
/// Support diagnostics: a report a captain can send to the support desk by mail.
/// </summary>
public static class DiagnosticsReport
{
  /// <summary>The support desk the report is addressed to.</summary>
  public const string SupportAddress = "support@cydevan.example";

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
