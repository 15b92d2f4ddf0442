namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// The one HttpClient for short calls that carry no session of their own (sign-in services,
/// token exchanges). HttpClient is meant to be shared: one per call would leave a socket behind
/// each time.
/// </summary>
internal static class SharedHttp
{
    public static HttpClient Default { get; } = Create();

    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CaptainsDeck/1.0");
        return http;
    }
}
