namespace CaptainsDeck.Tests.Remote;

/// <summary>
/// Where test.sh started each server (its header names the variables). A test run without them
/// fails rather than skips.
/// </summary>
internal static class TestServers
{
    public static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v
        ? v : throw new InvalidOperationException($"{name} is not set: run the tests through test.sh, which starts the servers.");

    public static int Port(string name) => int.Parse(Env(name));

    /// <summary>A fresh local folder, removed by the caller.</summary>
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cd-remote-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
