namespace CaptainsDeck.Core.Licensing;

/// <summary>The state the application is in.</summary>
public enum LicenseKind { Trial, TrialExpired, Licensed, Invalid }

/// <summary>
/// The network calls, behind an interface so the license flow can be driven
/// without the network.
/// </summary>
public interface ILicenseApi
{
    /// <summary>
    /// Activation takes an instance name; validate and deactivate take an instance id.
    /// </summary>
    Task<LicenseReply> ActivateAsync(string key, string instanceName, CancellationToken ct = default);
    Task<LicenseReply> ValidateAsync(string key, string instanceId, CancellationToken ct = default);
    Task<LicenseReply> DeactivateAsync(string key, string instanceId, CancellationToken ct = default);
}
