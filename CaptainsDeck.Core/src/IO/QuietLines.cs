using System.IO;
using System.Text;

namespace CaptainsDeck.Core.IO;

/// <summary>
/// Hands on each line of a stream that is still being written, as it arrives. A stream that
/// breaks or is closed under it ends the reading quietly: whoever owns the stream reports why.
/// </summary>
public static class QuietLines
{
    public static void Pump(Stream stream, Action<string> onLine)
    {
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            // ReadLine drops "\n" and "\r\n" alike, and returns null only at the end of the stream.
            while (reader.ReadLine() is { } line) onLine(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }
}
