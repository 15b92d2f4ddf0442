using CaptainsDeck.App.Controls;
using CaptainsDeck.App.Diagnostics;
using CaptainsDeck.Core.Licensing;
using CaptainsDeck.Providers.Local;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Windows.UI.Core;

namespace CaptainsDeck.App.Licensing;

/// <summary>
/// Wires <see cref="LicenseManager"/> to the WinUI window: loads the license, gates Pro features,
/// and shows the trial/upgrade/activation dialogs.
/// </summary>
public sealed class LicenseController
{
    public const string PurchaseUrl = "https://licence.deckworks.example/buy/captainsdeck-windows";
    public const string Price = "€19.99";

    /// <summary>
    /// The licensing prototype: the 14-day trial, Pro gates, the checkout window and activation.
    /// When off, the whole app is Pro and no license work is needed.
    /// </summary>
    public static readonly bool Enabled = true;

    private readonly MainWindow _window;
    private readonly LicenseManager _manager;
    private readonly DispatcherQueue _dq;
    private readonly FallbackLicenseApi _api;
    /// <summary>
    /// Static and shared, so every controller reuses one client instead of opening new connections
    /// per request.
    /// </summary>
    private static readonly System.Net.Http.HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// A shorter timeout than the primary's 20 s.
    /// </summary>
    private static readonly System.Net.Http.HttpClient s_fallbackHttp = new() { Timeout = TimeSpan.FromSeconds(10) }; // fast fail so the fallback is reachable (doc.15)
    private bool _prompting;
    private CheckoutWindow? _checkout;   // the open checkout window, if any
    private bool _watchClipboard;        // the license has been fetched once — a key on the clipboard may be one (doc.14)
    private string? _offeredKey;         // asked about once per activation attempt

    /// <summary>The current license state (read by <c>ProFeatures</c>).</summary>
    public LicenseStatus Status => _manager.Status;

    /// <summary>True when <see cref="Enabled"/> is off: everything is treated as Pro and
    /// <see cref="Require"/> never prompts.</summary>
    public bool IsPro => !Enabled || _manager.Status.IsPro;

    /// <summary>True while the purchase page still makes sense (no active license).</summary>
    public bool CanBuy => Enabled && _manager.Status.Kind != LicenseKind.Licensed;

    public event Action? Changed;

    public LicenseController(MainWindow window)
    {
        _window = window;
        // Must run on the UI thread: this queue is where status changes are marshalled to, so the
        // Changed handlers can touch the UI.
        _dq = DispatcherQueue.GetForCurrentThread();
        ILicenseStore store = new WindowsLicenseStore(null, "Software\\Multimodal Solutions\\CaptainsDeck");
        var config = new LicenseConfig();
        // Primary is the new licensing API; Lemon Squeezy is the fallback for existing buyers
        // until their endsAt (doc.15). Both normalize into the same LicenseActivation.
        string baseUrl = config.ServerUrl;
        _api = new FallbackLicenseApi(
            new LemonSqueezyApi(s_http, baseUrl),
            new LemonSqueezyApi(s_fallbackHttp, "https://api.lemonsqueezy.com/v1/licenses/"),
            config.LemonSqueezyFallbackEndsUtc);
        _manager = new LicenseManager(config, store, _api, WindowsLicenseStore.MachineId(), Environment.MachineName);
        // StatusChanged can fire from the background tasks started below via Task.Run, so logging
        // and Changed are moved onto the UI queue first.
        _manager.StatusChanged += () => _dq.SafeEnqueue(() =>
        {
            AppLog.Info("license: " + Describe());
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Loads the license; if Pro, re-validates in the background (bounded). Off the UI thread: the
    /// store may consult Credential Manager on first use, and none of this may stall the first
    /// screen (the key itself stays in the encrypted file store by default — doc.15).
    /// </summary>
    public void Start()
    {
        if (!Enabled) { AppLog.Info("license: switched off in this build (everything unlocked)"); return; }
        bool pro;
        // If loading throws, the failure is logged, no refresh is started, and the status stays
        // whatever the manager holds.
        try { pro = _manager.Load(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { AppLog.Crash("license-load", ex); return; }
        AppLog.Info("license: " + Describe());
        // Fire-and-forget is acceptable because RefreshAsync catches every exception except
        // OutOfMemoryException.
        if (pro) _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Task.Run keeps the manager's synchronous work, such as store and network setup, off the
        // UI thread.
        try { await Task.Run(() => _manager.RefreshAsync()); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { AppLog.Info("license check: " + ex.Message); }
    }

    /// <summary>
    /// For example, a trial with 5 days left, no plan and no error gives "Trial (5 days left)"; a
    /// plan and a last error are appended with " · ".
    /// </summary>
    public string Describe() =>
        (Enabled ? "" : "off · ") + $"{_manager.Status.Kind}" +
        (_manager.Status.Kind == LicenseKind.Trial ? $" ({_manager.Status.TrialDaysLeft} days left)" : "") +
        (_manager.Status.Plan is { } p ? " · " + p : "") +
        (_manager.LastError is { } e ? " · " + e : "");

    /// <summary>Short status text for the title bar (null when nothing to say, or switched off).</summary>
    public string? Badge
    {
        get
        {
            if (!Enabled) return null;
            // Active and any other kind show no badge.
            return _manager.Status.Kind switch
            {
                LicenseKind.Trial => _manager.Status.TrialDaysLeft == 1 ? "Trial: last day" : $"Trial: {_manager.Status.TrialDaysLeft} days left",
                LicenseKind.TrialExpired => "Free version · Get Pro",
                LicenseKind.Invalid => "License needs attention",
                _ => null,
            };
        }
    }

    /// <summary>
    /// Gates a Pro feature: returns true when permitted; otherwise (or when there's no
    /// valid license) shows the upgrade prompt — at most one at a time — and returns false.
    /// The prompt never interrupts someone typing in the key dialog.
    /// </summary>
    public bool Require(ProFeature feature)
    {
        // This returns false at once without waiting for the prompt, so callers must not assume
        // the user has answered.
        if (IsPro) return true;
        _ = ShowUpgradeAsync(feature);
        return false;
    }

    private async Task ShowUpgradeAsync(ProFeature feature)
    {
        // While a prompt or any other dialog is up, only a hint is shown, so dialogs never stack.
        if (_prompting || _window.Dialogs.IsOpen)
        {
            _window.ActivePane.ShowHint(ProFeatures.Name(feature) + ": part of Captain's Deck Pro (Help → License)");
            return;
        }
        // This is set before the first await, so a second Require during the dialog takes the hint
        // path; the finally block always clears it.
        _prompting = true;
        try
        {
            var status = _manager.Status;
            // Only Revoked gets its own wording; every other non-Pro kind is described as an ended
            // trial.
            string why = status.Kind switch
            {
                LicenseKind.Invalid => "The license on this PC isn't valid right now" + (_manager.LastError is { } err ? ":\n  " + err : "."),
                _ => "The 14-day trial is over. Everything else keeps working as the free version.",
            };
            var result = await _window.Dialogs.ShowAsync(new DialogSpec("Captain's Deck Pro",
                $"Part of Pro: {ProFeatures.Name(feature)}\n\n{why}\n\nPro is a one-time purchase with lifetime updates.")
            {
                Buttons = ["Get Pro — €19.99", "Enter license key", "Not now"],
                CancelButton = 2,
                Width = 620,
            });
            // Button indices follow the Buttons array; index 2 ("Not now") does nothing.
            if (result.Button == 0) OpenStore();                    // opens the checkout window (doc.14)
            else if (result.Button == 1) await EnterKeyAsync();
        }
        finally { _prompting = false; }
    }

    /// <summary>The open in-app checkout window (null when closed) — <see cref="MainWindow"/> routes
    /// the success-URL navigation to it.</summary>
    internal CheckoutWindow? Checkout => _checkout;

    /// <summary>Opens the checkout window (or focuses the existing one; import sites call this too).</summary>
    public void OpenStore()
    {
        // Only one checkout window exists at a time; a repeat call just brings it forward.
        if (_checkout is not null)
        {
            _checkout.Activate();
            return;
        }
        // Once the purchase page has been opened, later window activations look for a key on the
        // clipboard. Nothing in this class turns this back off.
        _watchClipboard = true;                                     // a key may already be in the clipboard
        try
        {
            var w = new CheckoutWindow(PurchaseUrl);
            // The browser is opened before the window closes; closing also clears _checkout
            // through the Closed handler.
            w.OpenInBrowser += () => { OpenInBrowser(); w.Close(); };
            w.Failed += () => _dq.SafeEnqueue(() => { w.Close(); OpenInBrowser(); });
            // The checkout is closed and the main window brought forward before the key dialog
            // opens, so the dialog appears over the main window.
            w.ActivateKey += key =>
            {
                w.Close();
                _window.Activate();
                _ = EnterKeyAsync(key);
            };
            // Every close path clears the field, so the next OpenStore builds a new window instead
            // of activating a closed one.
            w.Closed += (_, _) => _checkout = null;
            _checkout = w;
            w.Activate();
            AppLog.Info("license: checkout opened");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Crash("checkout", ex);
            // This drops a half-built window so the next call doesn't try to focus it.
            _checkout = null;
            OpenInBrowser();                                         // never strand the button (doc.14)
        }
    }

    private void OpenInBrowser()
    {
        _watchClipboard = true;
        // UseShellExecute is needed for a URL to open in the default browser; .NET defaults it to
        // false.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { _window.ActivePane.ShowHint("Couldn't open the browser: " + ex.Message); }
    }

    /// <summary>
    /// Called on window activation (throttled by <see cref="MainWindow"/>): after buying in the
    /// browser and coming back, the license key shows up on the clipboard — once the license has been
    /// fetched and no dialog is open (doc.13 "nice to have", which is handy).
    /// </summary>
    public async Task OnWindowActivatedAsync()
    {
        // Cheap checks come before touching the clipboard. While the checkout is open, its own
        // ActivateKey path handles keys.
        if (!Enabled || !_watchClipboard || _manager.Status.Kind == LicenseKind.Licensed || _prompting || _window.Dialogs.IsOpen || _checkout is not null) return;
        string? key = await ClipboardKeyAsync();
        // Dialog state is checked again because a dialog may have opened during the clipboard
        // await. A key equal to _offeredKey has already been asked about.
        if (key == null || key == _offeredKey || _prompting || _window.Dialogs.IsOpen) return;
        // This is recorded before asking, so "Not now" also stops the same key from being offered
        // again.
        _offeredKey = key;
        _prompting = true;
        try
        {
            // key[..8] throws for a key shorter than 8 characters; this relies on FindKey
            // returning at least that many. Only the prefix is shown.
            var result = await _window.Dialogs.ShowAsync(new DialogSpec("Captain's Deck Pro",
                "There's a license key on the clipboard (" + key[..8] + "-…).\n\nActivate it on this PC?")
            { Buttons = ["Activate", "Not now"], CancelButton = 1, Width = 560 });
            if (result.Button == 0) await ActivateAsync(key);
        }
        finally { _prompting = false; }
    }

    /// <summary>The clipboard text's first UUID shape, if any (sanitized, never thrown).</summary>
    private static async Task<string?> ClipboardKeyAsync()
    {
        // Any clipboard failure yields null, so callers treat it as "no key".
        try
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return null;
            string text = await content.GetTextAsync();
            return LicenseRules.FindKey(text, true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }   // clipboard busy/locked, etc.
    }

    /// <summary>Tools menu → License.</summary>
    public async Task ShowAsync()
    {
        if (!Enabled)
        {
            await _window.Dialogs.ShowAsync(new DialogSpec("License",
                "This is a test build: everything is unlocked and no license is needed.\n" +
                "The 14-day trial and Pro licenses arrive with the public release.")
            { Buttons = ["OK"] });
            return;
        }
        var status = _manager.Status;
        if (status.Kind == LicenseKind.Licensed)
        {
            // The timestamp is stored in UTC and shown in local time; null means no validation has
            // happened yet.
            string last = _manager.LastValidatedUtc is { } l ? l.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "not yet";
            var r = await _window.Dialogs.ShowAsync(new DialogSpec("License",
                $"Captain's Deck Pro is active on this PC.\n\n" +
                $"  Plan: {status.Plan}\n" +
                $"  Licensed to: {status.Email}\n" +
                $"  Last checked: {last}\n\n" +
                "\"Deactivate\" frees this PC's place on the license, so the key can be used on another PC.")
            { Buttons = ["Close", "Deactivate on this PC"], CancelButton = 0, Width = 620 });
            if (r.Button == 1) await DeactivateAsync();
            return;
        }

        string why = status.Kind switch
        {
            LicenseKind.Trial => status.Describe() + ". Everything is unlocked during the trial; afterwards the free version stays.",
            LicenseKind.Invalid => "The license on this PC isn't valid right now" + (_manager.LastError is { } err ? ":\n  " + err : "."),
            _ => "Free version: the 14-day trial is over. Pro adds servers (SFTP, FTP, WebDAV, S3), the terminal, Git, plugins, 7z / RAR / TAR, folder sync, the retro themes and more.",
        };
        // The remove option appears only when a license is stored on this PC.
        string[] buttons = _manager.HasLicense
            ? ["Get Pro — €19.99", "Enter license key", "Remove the license from this PC", "Close"]
            : ["Get Pro — €19.99", "Enter license key", "Close"];
        var res = await _window.Dialogs.ShowAsync(new DialogSpec("License", why + "\n\nPro is a one-time purchase with lifetime updates.")
        {
            Buttons = buttons,
            CancelButton = buttons.Length - 1,
            Width = 660,
        });
        if (res.Button == 0) OpenStore();
        else if (res.Button == 1) await EnterKeyAsync();
        else if (res.Button == 2 && _manager.HasLicense) await DeactivateAsync();
    }

    private async Task EnterKeyAsync(string? key = null)
    {
        // With no key passed in, the dialog is prefilled from the clipboard when one is found
        // there.
        key ??= await ClipboardKeyAsync();
        var result = await _window.Dialogs.ShowAsync(new DialogSpec("Activate Captain's Deck Pro", "License key (from your purchase e-mail):")
        {
            Input = key ?? "",                                       // prefilled when one came from the clipboard
            Buttons = ["Activate", "Cancel"],
            CancelButton = 1,
            Width = 620,
        });
        // Cancel or blank input ends here without contacting the server.
        if (result.Button != 0 || string.IsNullOrWhiteSpace(result.Input)) return;
        await ActivateAsync(result.Input.Trim());
    }

    /// <summary>Activates <paramref name="key"/> against the license server; shows progress while busy.</summary>
    private async Task ActivateAsync(string key)
    {
        // Both the typed and clipboard paths set this, so the clipboard offer never repeats a key
        // already tried.
        _offeredKey = key;                                           // don't re-offer this exact key (doc.14)
        var progress = _window.Dialogs.ShowProgress("Activating", cancelLabel: "Cancel");
        progress.Update("Asking the license server", line2: "", fileFraction: 0, totalFraction: 0, stats: "", showFileBar: false);
        string? error;
        try
        {
            // A null result means success; any other result, or an exception, is the message shown
            // to the user.
            error = await Task.Run(() => _manager.ActivateAsync(key));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            error = ex.Message;
        }
        finally { progress.Close(); AppLog.Info("license activate: " + (_api.LastTrace ?? "-")); }

        if (error == null)
        {
            await _window.Dialogs.ShowAsync(new DialogSpec("Captain's Deck Pro",
                "Thank you! Pro is active on this PC.\n\n" +
                $"  Plan: {_manager.Status.Plan}\n" +
                $"  Licensed to: {_manager.Status.Email}")
            { Buttons = ["OK"] });
        }
        else
        {
            await _window.Dialogs.ShowAsync(new DialogSpec("Activation",
                "The key wasn't activated:\n" + error)
            { Buttons = ["OK"], Danger = true, Width = 620 });
        }
    }

    private async Task DeactivateAsync()
    {
        var confirm = await _window.Dialogs.ShowAsync(new DialogSpec("License",
            "Remove the license from this PC?\n" +
            "Pro features stop here; the key itself stays valid and can be activated again (here or on another PC).")
        {
            Buttons = ["Remove", "Cancel"],
            CancelButton = 1,
        });
        if (confirm.Button != 0) return;
        bool serverFreed;
        // An exception is treated like an unreachable server, so the "couldn't be told" message is
        // shown.
        try { serverFreed = await Task.Run(() => _manager.DeactivateAsync()); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { serverFreed = false; AppLog.Info("license deactivate: " + ex.Message); }
        await _window.Dialogs.ShowAsync(new DialogSpec("License", serverFreed
            ? "The license was removed from this PC and its place is free again."
            : "The license was removed from this PC, but the license server couldn't be told. " +
              "If the key says it is in use on too many devices later, write to support@deckworks.example.")
        { Buttons = ["OK"] });
    }
}
