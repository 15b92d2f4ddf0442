using System;
using System.Collections.Generic;

namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// Where to find the licensing facts.
/// </summary>
public sealed record LicenseConfig
{
    /// <summary>The Lemon Squeezy store id.</summary>
    public int StoreId { get; init; } = 260165;

    /// <summary>The Lemon Squeezy product id.</summary>
    public int ProductId { get; init; } = 776700;

    /// <summary>
    /// CaptainsDeck's variant ids.
    /// </summary>
    public IReadOnlySet<int> VariantIds { get; init; } = new HashSet<int>
    {
        1250713,
        2204112,
        2204119,
    };

    /// <summary>Days of trial on install.</summary>
    public int TrialDays { get; init; } = 14;

    /// <summary>The licensing server, ending in a slash.</summary>
    public string ServerUrl { get; init; } = "https://licence.example/v1/licenses/";

    /// <summary>
    /// The instant after which the Lemon Squeezy fallback no longer applies.
    /// </summary>
    public DateTime LemonSqueezyFallbackEndsUtc { get; init; } =
        new DateTime(2027, 4, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>How long a validated license survives with no network before it lapses.</summary>
    public int OfflineGraceDays { get; init; } = 7;

    /// <summary>A variant's human name.</summary>
    public static string PlanName(int variantId) => variantId switch
    {
        1250713 => "Windows Pro",
        2204112 => "Windows Family / Team",
        2204119 => "Mac + Windows",
        _       => "Pro",
    };
}

/// <summary>A license the user entered, as it sits on disk.</summary>
public sealed record LicenseRecord
{
    /// <summary>
    /// These strings default to empty, so a record built without them never holds null.
    /// </summary>
    public string Key { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public string Email { get; init; } = "";

    /// <summary>
    /// The variant this license buys.
    /// </summary>
    public int VariantId { get; init; }

    public string Binding { get; init; } = "";

    /// <summary>When the server last confirmed this.</summary>
    public DateTime LastValidatedUtc { get; init; }
}

/// <summary>The trial's start, as it sits on disk.</summary>
public sealed record TrialRecord
{
    /// <summary>
    /// Left unset, this is DateTime.MinValue with Kind Unspecified, not a UTC instant, so a record
    /// built without a start reads as starting at the earliest possible time.
    /// </summary>
    public DateTime StartUtc { get; init; }
    public string Checksum { get; init; } = "";

    /// <summary>
    /// The furthest forward the wall clock has been seen.
    /// </summary>
    public DateTime LastSeenUtc { get; init; }
}

/// <summary>
/// Where licenses and the trial are kept.
/// </summary>
public interface ILicenseStore
{
    /// <summary>
    /// A null return means no license is held.
    /// </summary>
    LicenseRecord? LoadLicense();
    void SaveLicense(LicenseRecord? record);
    /// <summary>
    /// A null return means no trial is held.
    /// </summary>
    TrialRecord? LoadTrial();
    void SaveTrial(TrialRecord record);
}

/// <summary>
/// An in-memory store.
/// </summary>
public sealed class MemoryLicenseStore : ILicenseStore
{
    /// <summary>
    /// Both start null, so the loads below return null until a save or a direct set.
    /// </summary>
    public LicenseRecord? License { get; set; }
    public TrialRecord? Trial { get; set; }

    /// <summary>
    /// Hands back the same instance that was stored.
    /// </summary>
    public LicenseRecord? LoadLicense() => License;
    /// <summary>
    /// Replaces any earlier record outright: the last save wins, nothing is merged, and nothing
    /// outlives this object.
    /// </summary>
    public void SaveLicense(LicenseRecord? record) => License = record;
    public TrialRecord? LoadTrial() => Trial;
    /// <summary>
    /// Same rule as licenses: the latest trial replaces the previous one.
    /// </summary>
    public void SaveTrial(TrialRecord record) => Trial = record;
}

// ---------------------------------------------------------------------------
// Network
// ---------------------------------------------------------------------------

/// <summary>Lemon Squeezy's account of a license key.</summary>
public sealed record LicenseKeyInfo(
    string Status,
    int ActivationLimit,
    int ActivationUsage,
    string? ExpiresAt);

/// <summary>The store, product and variant a purchase was for.</summary>
public sealed record LicenseMeta(
    int StoreId,
    int ProductId,
    int VariantId,
    string VariantName,
    string CustomerEmail);

/// <summary>
/// One answer from the server, plus whether there was an answer at all.
/// </summary>
public sealed record LicenseReply(
    bool Reached,
    bool Ok,
    string? Error,
    LicenseKeyInfo? Key,
    LicenseMeta? Meta,
    string? InstanceId)
{
    /// <summary>
    /// Whether the server answered that the key was not found.
    /// </summary>
    public bool NotFound =>
        Reached && !Ok && Error?.Contains("not found", StringComparison.OrdinalIgnoreCase) == true;
}
