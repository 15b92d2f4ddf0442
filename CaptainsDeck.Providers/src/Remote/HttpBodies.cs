using System.Net;
using CaptainsDeck.Core.IO;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Bodies of the HTTP sessions' transfers, read and written through the transfer gate so pause
/// and the bandwidth limits hold, with progress as they go.
/// </summary>
internal static class HttpBodies
{
    /// <summary>
    /// A range of a local file as an upload body. The file is opened when the body is sent, so a
    /// request sent again sends the whole range again.
    /// </summary>
    public static HttpContent FromFile(string file, long offset, long length, Action<long>? progress, CancellationToken ct)
        => new FileRange(file, offset, length, progress, ct);

    /// <summary>Streams a response body to a local file, replacing what was there.</summary>
    public static void Save(HttpResponseMessage response, string localFile, Action<long>? progress, CancellationToken ct)
    {
        using var src = response.Content.ReadAsStream(ct);
        using var fs = new GatedStream(File.Create(localFile), ct);
        var buf = new byte[256 * 1024];
        int n; long got = 0;
        while ((n = src.Read(buf)) > 0) { ct.ThrowIfCancellationRequested(); fs.Write(buf, 0, n); progress?.Invoke(got += n); }
    }

    private sealed class FileRange(string file, long offset, long length, Action<long>? progress, CancellationToken ct)
        : HttpContent
    {
        protected override void SerializeToStream(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            using var fs = new GatedStream(File.OpenRead(file), ct);
            fs.Position = offset;
            var buf = new byte[256 * 1024];
            long done = 0;
            while (done < length)
            {
                ct.ThrowIfCancellationRequested();
                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, length - done));
                // A file that shrank under the upload would otherwise leave the server waiting.
                if (n == 0) throw new IOException($"'{Path.GetFileName(file)}' changed while it was being sent.");
                stream.Write(buf, 0, n);
                // Counted apart from the call: with no progress, "?." would skip the count too.
                done += n;
                progress?.Invoke(done);
            }
        }

        // The sessions send synchronously; the asynchronous path does the same work.
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            SerializeToStream(stream, context, CancellationToken.None);
            return Task.CompletedTask;
        }

        protected override bool TryComputeLength(out long computed)
        {
            computed = length;
            return true;
        }
    }
}
