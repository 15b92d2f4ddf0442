/*
 * Holds AWS credentials whose ToString output masks the secret and any session token.
 */
namespace CaptainsDeck.Providers.Remote;

public sealed record AwsCredentials(string AccessKey, string Secret, string? Token, DateTime? ExpiresUtc)
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("AccessKey = ").Append(AccessKey);
        builder.Append(", Secret = ***");
        // A null token prints empty, so a missing token stays distinguishable from a hidden one.
        builder.Append(", Token = ").Append(Token is null ? "" : "***");
        builder.Append(", ExpiresUtc = ").Append(ExpiresUtc);
        return true;
    }
}
