using CaptainsDeck.Core.Licensing;

namespace CaptainsDeck.Tests.Core;

/// <summary>The trial as the app keeps it: a licence file on disk and the machine's clock, here a clock the test sets.
/// Load works from local data only; the API is wired as the app wires it, to a server on this machine, and is never asked.</summary>
public class LicenseTests
{
    static readonly DateTime s_start = new(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    static readonly HttpClient s_http = new();

    static LicenseManager Manager(string file, Func<DateTime> clock, string machine = "machine-a")
    {
        var config = new LicenseConfig { ServerUrl = "http://127.0.0.1:9/v1/licenses/" };
        return new LicenseManager(config, new FileLicenseStore(file), new LemonSqueezyApi(s_http, config.ServerUrl), machine, "test-pc", clock);
    }

    [Fact]
    public void Trial_StartsOnFirstLoadAndExpiresAfterFourteenDays()
    {
        using var tmp = new TempDir();
        string file = Path.Combine(tmp.Path, "licence", "license.json");
        var now = s_start;
        var m = Manager(file, () => now);

        Assert.False(m.Load());
        Assert.Equal(new LicenseStatus(LicenseKind.Trial, 14), m.Status);
        Assert.True(File.Exists(file));

        now = s_start.AddDays(13.5);
        Manager(file, () => now).Load();                 // a restart reads the same trial from disk
        m.Load();
        Assert.Equal("Trial: last day", m.Status.Describe());
        Assert.True(m.Status.IsPro);

        now = s_start.AddDays(14);
        m.Load();
        Assert.Equal(LicenseKind.TrialExpired, m.Status.Kind);
        Assert.False(m.Status.IsPro);
        Assert.False(m.HasLicense);
    }

    [Fact]
    public void Trial_ReadsAsExpiredWhileTheClockIsTurnedBack()
    {
        using var tmp = new TempDir();
        string file = Path.Combine(tmp.Path, "license.json");
        var now = s_start;
        var m = Manager(file, () => now);
        m.Load();
        now = s_start.AddDays(10);
        m.Load();

        now = s_start.AddDays(10).AddMinutes(-59);      // within the hour's slack
        m.Load();
        Assert.Equal(LicenseKind.Trial, m.Status.Kind);

        now = s_start.AddDays(2);
        m.Load();
        Assert.Equal(LicenseKind.TrialExpired, m.Status.Kind);

        now = s_start.AddDays(10).AddHours(1);           // back past the latest time seen
        m.Load();
        Assert.Equal(new LicenseStatus(LicenseKind.Trial, 4), m.Status);
    }

    [Fact]
    public void Trial_FromAnotherMachineOrWithAnEditedStartHasExpired()
    {
        using var tmp = new TempDir();
        string file = Path.Combine(tmp.Path, "license.json");
        var now = s_start;
        Manager(file, () => now).Load();
        now = s_start.AddDays(1);

        var other = Manager(file, () => now, "machine-b");
        other.Load();
        Assert.Equal(LicenseKind.TrialExpired, other.Status.Kind);

        var store = new FileLicenseStore(file);
        store.SaveTrial(store.LoadTrial()! with { StartUtc = now });   // a later start would lengthen the trial
        var edited = Manager(file, () => now);
        edited.Load();
        Assert.Equal(LicenseKind.TrialExpired, edited.Status.Kind);
    }
}
