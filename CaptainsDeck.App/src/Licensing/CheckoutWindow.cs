using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Storage.Streams;

namespace CaptainsDeck.App.Licensing;

/// <summary>
/// The reseller's checkout page inside the app, shown in a WebView2. Popups are not opened
/// in the window; their links go to the system browser. After each completed navigation
/// the page text is searched for a license key (<see cref="LicenseRules.FindKey"/>), and
/// once one is found the Activate button offers to use it.
/// </summary>
public sealed class CheckoutWindow : Window
{
    private readonly WebView2 _web = new();
    private readonly TextBlock _note;
    private readonly Button _activate;
    private readonly Button _browser;
    private string? _key;
    private bool _failed;

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint hwnd);

    public event Action? OpenInBrowser;
    public event Action<string?>? ActivateKey;
    public event Action? Failed;

    public CheckoutWindow(string url)
    {
        _note = new TextBlock
        {
            Text = "Payment is handled by our reseller; Captain's Deck never sees your card. Your license key arrives by e-mail.",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8
        };
        _activate = new Button { Content = "I have my key…" };
        _browser = new Button { Content = "Open in browser" };
        Title = "Buy Captain's Deck Pro";

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The page takes the star row, and the footer sits in the auto-sized row below it.
        grid.Children.Add(_web);

        var footer = new Grid
        {
            Padding = new Thickness(16, 10, 16, 10), ColumnSpacing = 8
        };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(_note);
        Grid.SetColumn(_browser, 1); footer.Children.Add(_browser);
        Grid.SetColumn(_activate, 2); footer.Children.Add(_activate);
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);
        Content = grid;

        try
        {
            // GetDpiForWindow reports 96 at 100% scaling, so at 144 DPI the factor is 1.5 and the
            // window becomes 1560×1290 physical pixels.
            var dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
            // The window never shrinks below 1040×860, even when the call yields 0 or a factor
            // under 1.
            if (dpi < 1) dpi = 1;
            AppWindow.Resize(new SizeInt32((int)(1040 * dpi), (int)(860 * dpi)));
        }
        catch (Exception e) when (e is not OutOfMemoryException) { AppLog.Info("checkout: size: " + e.Message); }
        _browser.Click += (_, _) => OpenInBrowser?.Invoke();
        // Passes null until a key has been found on the page.
        _activate.Click += (_, _) => ActivateKey?.Invoke(_key);
        _web.CoreWebView2Initialized += (_, e) =>
        {
            // Without a usable WebView2 runtime, report failure instead of crashing.
            if (e.Exception != null || _web.CoreWebView2 is not { } core) { Fail(e.Exception); return; }
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            // Marking the request handled keeps the popup from opening. Its link goes to the
            // system browser instead.
            core.NewWindowRequested += (_, a) => { a.Handled = true; Shell(a.Uri); };
            core.NavigationCompleted += async (_, a) => { if (a.IsSuccess) await LookForKeyAsync(); };
        };
        // An unparsable url goes through Fail instead of throwing from the constructor.
        try { _web.Source = new Uri(url); } catch (Exception e) when (e is not OutOfMemoryException) { Fail(e); }
    }

    /// <summary>
    /// Only the first 8 characters of a found key are included.
    /// </summary>
    public string Describe() =>
        $"url={_web.Source} | note={_note.Text} | button={_activate.Content} | key={(_key == null ? "-" : _key[..8] + "-…")} | failed={_failed}";

    /// <summary>
    /// Writes a PNG snapshot of the current page to <paramref name="path"/> and returns the
    /// path, or a reason when the page is not ready yet.
    /// </summary>
    public async Task<string> CaptureAsync(string path)
    {
        // When the page is not ready, no file is created.
        if (_web.CoreWebView2 == null) return "page not ready";
        // Any existing file at path is overwritten.
        using var stream = File.Create(path);
        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,
            stream.AsRandomAccessStream());
        return path;
    }

    /// <summary>
    /// Capture leg only: put a test key on screen so the screenshot shows what the buyer sees.
    /// </summary>
    public void ShowTestConfirmation(string key) =>
        _web.NavigateToString("<html><body style='font-family:sans-serif;padding:40px'><h1>Thank you for your order</h1><p>Your license key:</p><pre>" + key + "</pre></body></html>");

    /// <summary>Capture leg only: the buyer's Activate step, for the fixture and screenshot.</summary>
    public void PressActivate() => ActivateKey?.Invoke(_key);

    private void Fail(Exception? ex)
    {
        // Failed fires at most once, even when both initialisation and setting Source fail.
        if (_failed) return;
        _failed = true;
        if (ex != null) AppLog.Crash("checkout-webview", ex);
        Failed?.Invoke();
    }

    private async Task LookForKeyAsync()
    {
        try
        {
            // The script's result arrives JSON-encoded; only a string result carries page text.
            using var body = JsonDocument.Parse(await _web.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''"));
            // A non-string script result, such as JSON null, is searched as empty text.
            var text = body.RootElement.ValueKind == JsonValueKind.String ? body.RootElement.GetString() ?? "" : "";
            var key = LicenseRules.FindKey(text, false);
            // A later navigation showing the same key leaves the footer untouched. A different key
            // replaces the stored one.
            if (key == null || key == _key) return;
            _key = key;
            _note.Text = "Thank you! Your license key is on this page (and on its way by e-mail).";
            _note.Opacity = 1;
            _activate.Content = "Activate it now";
            _activate.Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { AppLog.Info("checkout: page text: " + e.Message); }
    }

    private static void Shell(string? uri)
    {
        // Only http, https and mailto links reach the shell. Anything else, or an unparsable link,
        // is silently dropped.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) ||
            u.Scheme is not ("https" or "http" or "mailto")) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { AppLog.Info("checkout: " + e.Message); }
    }
}
