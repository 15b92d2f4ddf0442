using System;
using System.Threading;
using System.Threading.Tasks;

namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// Keeps the trial and activates licenses. The decisions themselves are pure
/// functions (see <see cref="LicenseRules"/>) so they can be tested.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseConfig _config;
    private readonly ILicenseStore _store;
    private readonly ILicenseApi _api;
    private readonly string _machineId;
    private readonly string _instanceName;
    private readonly Func<DateTime> _now;

    public LicenseManager(LicenseConfig config, ILicenseStore store, ILicenseApi api,
        string machineId, string instanceName, Func<DateTime>? utcNow = null)
    {
        _config = config; _store = store; _api = api;
        _machineId = machineId; _instanceName = instanceName;
        _now = utcNow ?? (() => DateTime.UtcNow);
        // This is the status until Load runs: not Pro.
        Status = new LicenseStatus(LicenseKind.TrialExpired, 0);
    }

    public LicenseConfig Config => _config;
    public LicenseStatus Status { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>When a valid license last answered - null for none.</summary>
    public DateTime? LastValidatedUtc
    {
        get
        {
            var t = _store.LoadLicense()?.LastValidatedUtc;
            return t is { Ticks: > 0 } ? t : null;
        }
    }

    public bool HasLicense => !string.IsNullOrEmpty(_store.LoadLicense()?.Key);

    public event Action? StatusChanged;

    private void Set(LicenseStatus status, string? error = null)
    {
        var changed = status != Status || error != LastError;
        Status = status; LastError = error;
        if (changed) StatusChanged?.Invoke();
    }

    /// <summary>Works out the status from local data only — no network.</summary>
    public bool Load()
    {
        var now = _now();
        var trial = _store.LoadTrial();
        // The clock counts as turned back when now is more than an hour before the last time seen.
        // Last seen 12:00 and now 10:59 counts as a jump; now 11:30 does not.
        var clockJumped = trial is { LastSeenUtc.Ticks: > 0 } && now < trial.LastSeenUtc.AddHours(-1);

        var license = _store.LoadLicense();
        if (license is { Key.Length: > 0 })
        {
            // The binding is an HMAC over key and machine id. A record copied from another PC
            // fails it, but it stays Licensed while its offline grace lasts.
            var sameMachine = license.Binding == LicenseRules.Binding(license.Key, _machineId);
            Set(sameMachine || WithinGrace(license, now)
                    ? new LicenseStatus(LicenseKind.Licensed, Email: license.Email, Plan: LicenseConfig.PlanName(license.VariantId))
                    : new LicenseStatus(LicenseKind.Invalid),
                sameMachine ? null : "This license was activated on another PC and is being checked.");
            Touch(trial, now);
            return true;
        }

        if (trial is null)
        {
            trial = new TrialRecord { StartUtc = now, Checksum = LicenseRules.TrialChecksum(now, _machineId), LastSeenUtc = now };
            _store.SaveTrial(trial);
            Set(new LicenseStatus(LicenseKind.Trial, _config.TrialDays));
            return false; // the trial starts today; no need to ask the server about it.
        }

        // This catches an edited checksum or start time, a clock turned back, or a start more than
        // an hour in the future.
        var tampered = trial.Checksum != LicenseRules.TrialChecksum(trial.StartUtc, _machineId) || clockJumped ||
                       trial.StartUtc > now.AddHours(1);
        if (tampered)
        {
            Set(new LicenseStatus(LicenseKind.TrialExpired));
            // After a clock jump, LastSeenUtc is not touched. The later time stays, so the trial
            // keeps reading as expired until the clock passes it again.
            if (!clockJumped) Touch(trial, now);
            return false;
        }

        var end = trial.StartUtc.AddDays(_config.TrialDays);
        Set(now >= end
                ? new LicenseStatus(LicenseKind.TrialExpired)
                : new LicenseStatus(LicenseKind.Trial, Math.Max(1, (int)Math.Ceiling((end - now).TotalDays))));
        Touch(trial, now);
        return false;
    }

    /// <summary>
    /// LastSeenUtc only ever moves forward, so the clock-jump check compares against the latest
    /// time seen.
    /// </summary>
    private void Touch(TrialRecord? trial, DateTime now)
    {
        if (trial is not null && now > trial.LastSeenUtc)
            _store.SaveTrial(trial with { LastSeenUtc = now });
    }

    private bool WithinGrace(LicenseRecord license, DateTime now)
        => license.LastValidatedUtc.Ticks > 0 && now < license.LastValidatedUtc.AddDays(_config.OfflineGraceDays);

    /// <summary>
    /// Talks to the License API to check the stored license. While it cannot be
    /// checked, the local record decides until the grace period is over.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var license = _store.LoadLicense();
        if (license is null || string.IsNullOrEmpty(license.Key)) return;

        if (license.Binding != LicenseRules.Binding(license.Key, _machineId))
        {
            // Another PC: say nothing while the key is being tried - the
            // status keeps saying that it is being checked.
            var retry = await ActivateCoreAsync(license.Key, ct).ConfigureAwait(false);
            if (retry.Reached && !retry.Ok)
                Set(new LicenseStatus(LicenseKind.Invalid), retry.Error);
            return;
        }

        var reply = await _api.ValidateAsync(license.Key, license.InstanceId, ct).ConfigureAwait(false);
        var now = _now();
        // While the server can't be reached within the grace period, the status from Load is left
        // as it is, and LastValidatedUtc is not moved.
        if (!reply.Reached)
        {
            if (!WithinGrace(license, now))
                Set(new LicenseStatus(LicenseKind.Invalid),
                    $"The license couldn't be checked for more than {_config.OfflineGraceDays} days. Connect to the internet and start Captain's Deck again.");
            return;
        }
        if (!reply.Ok)
        {
            Set(new LicenseStatus(LicenseKind.Invalid), reply.Error ?? "The license is no longer valid.");
            return;
        }
        var problem = LicenseRules.Problem(_config, reply.Meta, reply.Key, now);
        if (problem is not null) { Set(new LicenseStatus(LicenseKind.Invalid), problem); return; }

        // Meta is not null here, because Problem returns null only when Meta is set. An empty
        // e-mail from the server keeps the stored one.
        var updated = license with
        {
            LastValidatedUtc = now,
            Email = reply.Meta!.CustomerEmail.Length > 0 ? reply.Meta.CustomerEmail : license.Email,
            VariantId = reply.Meta.VariantId,
        };
        _store.SaveLicense(updated);
        Set(new LicenseStatus(LicenseKind.Licensed, Email: updated.Email, Plan: LicenseConfig.PlanName(updated.VariantId)));
    }

    /// <summary>
    /// Licenses on this PC. Returns null on success or the reason it did not
    /// work (already worded for the customer — it is shown as it is). The key
    /// is trimmed first.
    /// </summary>
    public async Task<string?> ActivateAsync(string key, CancellationToken ct = default)
    {
        // The key stored and bound is the trimmed one. Binding must later be computed on this
        // exact string.
        key = key.Trim();
        if (key.Length == 0) return "Enter the license key from your purchase e-mail.";
        var reply = await ActivateCoreAsync(key, ct).ConfigureAwait(false);
        return reply.Ok ? null : reply.Error ?? "Activation failed.";
    }

    private async Task<(bool Reached, bool Ok, string? Error)> ActivateCoreAsync(string key, CancellationToken ct)
    {
        var reply = await _api.ActivateAsync(key, _instanceName, ct).ConfigureAwait(false);
        if (!reply.Reached) return (false, false, reply.Error);
        // Only refusals are reworded. An unreached error already reads as a sentence for the
        // customer.
        if (!reply.Ok) return (true, false, LicenseRules.Friendly(reply.Error));

        var now = _now();
        var problem = LicenseRules.Problem(_config, reply.Meta, reply.Key, now);
        if (problem is not null)
        {
            // Put that activation back — otherwise an activation slot on the license is
            // tied up for nothing.
            if (!string.IsNullOrEmpty(reply.InstanceId))
            {
                try { await _api.DeactivateAsync(key, reply.InstanceId!, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { }
            }
            return (true, false, problem);
        }

        var record = new LicenseRecord
        {
            Key = key,
            InstanceId = reply.InstanceId ?? "",
            Email = reply.Meta!.CustomerEmail,
            VariantId = reply.Meta.VariantId,
            Binding = LicenseRules.Binding(key, _machineId),
            LastValidatedUtc = now,
        };
        _store.SaveLicense(record);
        Set(new LicenseStatus(LicenseKind.Licensed, Email: record.Email, Plan: LicenseConfig.PlanName(record.VariantId)));
        return (true, true, null);
    }

    /// <summary>Releases the license on this PC. Returns whether the License API said so.</summary>
    public async Task<bool> DeactivateAsync(CancellationToken ct = default)
    {
        var license = _store.LoadLicense();
        if (license is null || string.IsNullOrEmpty(license.Key)) return false;

        var server = false;
        if (license.InstanceId.Length > 0)
        {
            var reply = await _api.DeactivateAsync(license.Key, license.InstanceId, ct).ConfigureAwait(false);
            server = reply.Reached && reply.Ok;
        }
        // The local record is cleared whatever the server said. Load then works out the trial
        // status again; the existing trial record is kept, so the trial does not restart.
        _store.SaveLicense(null);
        Load();
        return server;
    }
}
