namespace CaptainsDeck.Providers.Remote;

/// <summary>What a drop-resilient transfer retries and how.</summary>
public sealed record RetryOptions(int Attempts, bool Resume)
{
    /// <summary>Called before each re-connected retry, with the failing cause.</summary>
    public Action<string, int, Exception>? Retrying { get; init; }
    /// <summary>1s,2s,4s then 8s.</summary>
    public Func<int, TimeSpan> Delay { get; init; } = n => TimeSpan.FromSeconds(Math.Min(8, 1 << Math.Min(n - 1, 3)));
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    public long ResumeFrom { get; init; } = 8 * 1024 * 1024;
}
