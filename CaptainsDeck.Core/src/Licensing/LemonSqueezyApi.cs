using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// The License API. These three calls need no API key — they are what a
/// customer's application makes. A refusal can arrive with a 4xx code and a
/// body; that body is read like any other answer.
/// </summary>
public sealed class LemonSqueezyApi : ILicenseApi
{
    private readonly HttpClient _http;
    private readonly string _base;

    public const string LemonSqueezyUrl = "https://api.lemonsqueezy.com/v1/licenses/";

    public LemonSqueezyApi(HttpClient http, string baseUrl = LemonSqueezyUrl)
    {
        _http = http;
        // Trimming and adding one slash makes "…/licenses" and "…/licenses/" give the same base,
        // so base + action never has a double or a missing slash.
        _base = baseUrl.TrimEnd('/') + "/";
    }

    public Task<LicenseReply> ActivateAsync(string key, string instanceName, CancellationToken ct = default)
        => PostAsync("activate", new()
        {
            ["license_key"] = key,
            ["instance_name"] = instanceName,
        }, "activated", ct);

    public Task<LicenseReply> ValidateAsync(string key, string instanceId, CancellationToken ct = default)
        => PostAsync("validate", new()
        {
            ["license_key"] = key,
            ["instance_id"] = instanceId,
        }, "valid", ct);

    public Task<LicenseReply> DeactivateAsync(string key, string instanceId, CancellationToken ct = default)
        => PostAsync("deactivate", new()
        {
            ["license_key"] = key,
            ["instance_id"] = instanceId,
        }, "deactivated", ct);

    private async Task<LicenseReply> PostAsync(string action, Dictionary<string, string> form,
        string okField, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _base + action)
            {
                Content = new FormUrlEncodedContent(form),
            };
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read for every status code, because refusals come as 4xx with a JSON
            // body.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 5xx: the License API has a problem, and the customer should
            // hear so — not "this key is not valid" (that is a refusal,
            // delivered with 404, and arrives here as 404 with a body).
            if ((int)response.StatusCode >= 500)
            {
                return new LicenseReply(Reached: false, Ok: false,
                    Error: $"The license server has a problem right now (code {(int)response.StatusCode}).",
                    Key: null, Meta: null, InstanceId: null);
            }

            return Parse(body, okField, response.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            return new LicenseReply(Reached: false, Ok: false,
                Error: "The license server couldn't be reached: " + e.Message,
                Key: null, Meta: null, InstanceId: null);
        }
    }

    /// <summary>Decodes a License API answer. Shared with the tests, which feed in
    /// recorded answers — including the awkward ones, such as the one in which
    /// "valid" is missing entirely while "meta" and "license_key" are there.</summary>
    public static LicenseReply Parse(string body, string okField, HttpStatusCode status = HttpStatusCode.OK)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // An array or a bare value counts as unreadable, the same as invalid JSON, and is
            // treated as not reached.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new LicenseReply(Reached: false, Ok: false,
                    Error: "The license server's answer couldn't be read.",
                    Key: null, Meta: null, InstanceId: null);
            }

            // "valid" is often missing entirely — then "meta" says who the key belongs to.
            var ok = root.TryGetProperty(okField, out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
                ? errEl.GetString()
                : null;

            LicenseKeyInfo? key = null;
            if (root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.Object)
            {
                key = new LicenseKeyInfo(
                    Status: Str(lk, "status") ?? "",
                    ActivationLimit: Int(lk, "activation_limit"),
                    ActivationUsage: Int(lk, "activation_usage"),
                    ExpiresAt: Str(lk, "expires_at"));
            }

            LicenseMeta? meta = null;
            if (root.TryGetProperty("meta", out var m) && m.ValueKind == JsonValueKind.Object)
            {
                meta = new LicenseMeta(
                    StoreId: Int(m, "store_id"),
                    ProductId: Int(m, "product_id"),
                    VariantId: Int(m, "variant_id"),
                    VariantName: Str(m, "variant_name") ?? "",
                    CustomerEmail: Str(m, "customer_email") ?? "");
            }

            string? instanceId = null;
            if (root.TryGetProperty("instance", out var inst) && inst.ValueKind == JsonValueKind.Object)
            {
                instanceId = Str(inst, "id");
            }

            // The status code becomes the error only when the body gave none. A 404 with an
            // "error" field keeps the server's own wording.
            if (!ok && error is null && (int)status >= 400)
            {
                error = $"The license server refused the request (code {(int)status}).";
            }

            // Any readable JSON object counts as reached, whatever the HTTP status. A 404 refusal
            // is therefore a real answer.
            return new LicenseReply(Reached: true, Ok: ok, Error: error,
                Key: key, Meta: meta, InstanceId: instanceId);
        }
        catch (JsonException)
        {
            return new LicenseReply(Reached: false, Ok: false,
                Error: "The license server's answer couldn't be read.",
                Key: null, Meta: null, InstanceId: null);
        }
    }

    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// A missing, non-numeric or out-of-range value gives 0. For activation_limit, 0 turns the
    /// device check in LicenseRules.Problem off.
    /// </summary>
    private static int Int(JsonElement o, string name)
        => o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0;
}
