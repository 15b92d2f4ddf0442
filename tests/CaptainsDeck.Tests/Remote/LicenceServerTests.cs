/*
 * Checks that activating a key the licence server rejects returns customer-facing wording and
 * leaves a fresh install on trial. It builds the manager over a file store in a temporary
 * directory and a fallback API whose two paths both use the URL from the environment, then loads,
 * activates, and checks the error text, the API's trace and the unchanged trial state.
 */
using CaptainsDeck.Core.Licensing;

namespace CaptainsDeck.Tests.Remote;

public sealed class LicenceServerTests
{
    [Fact]
    public async Task A_key_the_server_refuses_gives_the_customer_wording_and_the_trial_stays()
    {
        var url = TestServers.Env("CD_TEST_LICENSE_URL");
        var dir = TestServers.TempDir();
        try
        {
            var config = new LicenseConfig { ServerUrl = url };
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // Joined as LicenseController joins it; the fallback points at the stand-in too, so
            // nothing leaves this machine.
            var api = new FallbackLicenseApi(new LemonSqueezyApi(http, config.ServerUrl), new LemonSqueezyApi(http, url),
                config.LemonSqueezyFallbackEndsUtc);
            var manager = new LicenseManager(config, new FileLicenseStore(Path.Combine(dir, "license.json")), api,
                "machine-1", "test-pc");
            manager.Load();
            Assert.Equal(LicenseKind.Trial, manager.Status.Kind);

            // The key has spaces around it, so the test also covers input that has not been
            // trimmed.
            var error = await manager.ActivateAsync("  0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0 ");

            Assert.StartsWith("The license server doesn't know this key.", error);
            Assert.StartsWith("server not found", api.LastTrace);
            Assert.Equal(LicenseKind.Trial, manager.Status.Kind);
            // A failed activation must use up none of the trial, so the days left still equal the
            // full trial length.
            Assert.Equal(config.TrialDays, manager.Status.TrialDaysLeft);
            Assert.False(manager.HasLicense);
        }
        finally { Directory.Delete(dir, true); }
    }
}
