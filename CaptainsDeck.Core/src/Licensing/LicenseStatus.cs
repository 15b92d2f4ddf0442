namespace CaptainsDeck.Core.Licensing;

/// <summary>
/// Whether Captain's Deck is Pro: a license is valid — or the trial has not run out.
/// </summary>
public readonly record struct LicenseStatus(
    LicenseKind Kind,
    int TrialDaysLeft = 0,
    string? Email = null,
    string? Plan = null)
{
    /// <summary>
    /// Invalid and TrialExpired both mean the free edition.
    /// </summary>
    public bool IsPro => Kind is LicenseKind.Trial or LicenseKind.Licensed;

    public string Describe() => Kind switch
    {
        LicenseKind.Trial => TrialDaysLeft == 1 ? "Trial: last day" : $"Trial: {TrialDaysLeft} days left",
        LicenseKind.TrialExpired => "Free version",
        LicenseKind.Licensed => "Pro" + (string.IsNullOrEmpty(Email) ? "" : " · " + Email),
        _ => "License not valid",
    };
}
