using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// Asks the Captain's Deck server first, and falls back to Lemon Squeezy
/// only while it says "not found" or cannot be reached. An edition not in the
/// server's list must not lock a customer out while their license is valid
/// somewhere. A real answer from the server stands, and Lemon Squeezy is not
/// asked. The fallback ends on a date; from then on only the server is asked.
/// </summary>
public sealed class FallbackLicenseApi : ILicenseApi
{
    private readonly ILicenseApi _server;
    private readonly ILicenseApi _lemonSqueezy;
    private readonly DateTime _fallbackEndsUtc;
    private readonly Func<DateTime> _now;

    /// <summary>
    /// utcNow lets tests move the clock past the fallback end. The default reads UTC, so
    /// fallbackEndsUtc must be given in UTC too.
    /// </summary>
    public FallbackLicenseApi(ILicenseApi server, ILicenseApi lemonSqueezy,
        DateTime fallbackEndsUtc, Func<DateTime>? utcNow = null)
    {
        _server = server;
        _lemonSqueezy = lemonSqueezy;
        _fallbackEndsUtc = fallbackEndsUtc;
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Which server answered and how long each took — say it out loud
    /// when support is needed: "the server doesn't know this key, Lemon Squeezy
    /// says not found".</summary>
    public string? LastTrace { get; private set; }

    public Task<LicenseReply> ActivateAsync(string key, string instanceName, CancellationToken ct = default)
        => AskAsync(api => api.ActivateAsync(key, instanceName, ct));

    public Task<LicenseReply> ValidateAsync(string key, string instanceId, CancellationToken ct = default)
        => AskAsync(api => api.ValidateAsync(key, instanceId, ct));

    public Task<LicenseReply> DeactivateAsync(string key, string instanceId, CancellationToken ct = default)
        => AskAsync(api => api.DeactivateAsync(key, instanceId, ct));

    private async Task<LicenseReply> AskAsync(Func<ILicenseApi, Task<LicenseReply>> call)
    {
        var watch = Stopwatch.StartNew();
        var reply = await call(_server).ConfigureAwait(false);
        // The trace grows as each server answers and is stored in the finally block, so it is set
        // even when the fallback call throws.
        var trace = $"server {Describe(reply)} {watch.ElapsedMilliseconds} ms";
        try
        {
            // From the end date on, the server's reply stands, even when the server could not be
            // reached.
            if (_now() >= _fallbackEndsUtc) return reply;
            // A real answer (ok or refused, but not "not found") is final, and the fallback is not
            // asked.
            if (reply.Reached && !reply.NotFound) return reply;
            watch.Restart();
            var other = await call(_lemonSqueezy).ConfigureAwait(false);
            trace += $", Lemon Squeezy {Describe(other)} {watch.ElapsedMilliseconds} ms";
            // The server said "not found". Any reached fallback answer replaces it, a refusal
            // included. If the fallback can't be reached, "not found" is kept.
            if (reply.Reached) return other.Reached ? other : reply; // "not found" stands
            // The server was not reached. A fallback answer is used only if it was reached and is
            // not "not found"; otherwise the server's error is kept.
            return other.Reached && !other.NotFound ? other : reply;
        }
        finally
        {
            LastTrace = trace;
        }
    }

    private static string Describe(LicenseReply r)
        => r.Reached ? (r.Ok ? "ok" : r.NotFound ? "not found" : "refused") : "not reached";
}
