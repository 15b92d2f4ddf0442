using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UglyToad.PdfPig;

namespace CaptainsDeck.Providers.Search;

/// <summary>
/// Text inside documents: the extracted paragraphs of Word, Excel, PowerPoint,
/// OpenDocument and PDF files, so the content search reads the text a person
/// reads - the same stance as our reading of archives. Office documents are
/// opened as the zip they are and the text is pulled from their XML parts with
/// XmlReader, which streams and never resolves entities, so a planted
/// external-entity document reads nothing and runs nothing.
/// </summary>
public static partial class DocumentText
{
    /// <summary>The paragraphs of a document, each with where it was found, or null for
    /// everything that is not a document.</summary>
    public static IEnumerable<(string Location, string Text)>? Lines(string path, CancellationToken ct)
    {
        // The extension is lowercased first, so ".PDF" and ".Docx" are read too; any other
        // extension returns null rather than an empty list.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf":
                // These readers are iterators, so the file is not opened, and no open error is
                // thrown, until the caller starts enumerating.
                return Pdf(path, ct);
            case ".docx" or ".docm" or ".dotx":
                return OfficeXml(path, e => e.FullName is "word/document.xml", ct);
            case ".pptx" or ".pptm":
                return OfficeXml(path, e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.Ordinal)
                    && e.FullName.EndsWith(".xml", StringComparison.Ordinal), ct);
            case ".xlsx" or ".xlsm":
                // Only the shared string table is read, so numbers and any text stored in the
                // sheet parts themselves are not searched.
                return OfficeXml(path, e => e.FullName is "xl/sharedStrings.xml", ct);
            case ".odt" or ".ods" or ".odp":
                return OfficeXml(path, e => e.FullName is "content.xml", ct);
        }
        return null;
    }

    /// <summary>
    /// The "ppt/slides/" prefix holds no digits, so the first run of digits is the slide number:
    /// "ppt/slides/slide12.xml" gives "slide 12".
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex SlideNumber();

    private static IEnumerable<(string, string)> OfficeXml(
        string path, Func<ZipArchiveEntry, bool> parts, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(path);
        // Sorting by length before name puts slide2.xml ahead of slide10.xml; a plain ordinal sort
        // would put slide10 first.
        foreach (var entry in zip.Entries.Where(parts)
                     .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // The limit is on the uncompressed size of the part (64 MiB), so an oversized part is
            // skipped without being inflated.
            if (entry.Length > 64L * 1024 * 1024) continue;
            var location = entry.FullName.StartsWith("ppt/slides/", StringComparison.Ordinal)
                ? "slide " + SlideNumber().Match(entry.FullName).Value
                : "";
            using var stream = entry.Open();
            // A part carrying a DTD makes the reader throw XmlException, which is not caught here
            // and ends the enumeration.
            using var xml = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true,
            });
            var text = new StringBuilder();
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Text || xml.NodeType == XmlNodeType.SignificantWhitespace)
                {
                    text.Append(xml.Value);
                    // A paragraph past 64K characters is cut into several lines, so text that
                    // straddles a cut is split between two lines.
                    if (text.Length > 64 * 1024) { yield return (location, text.ToString()); text.Clear(); }
                }
                else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "tab") text.Append('\t');
                else if (xml.NodeType == XmlNodeType.EndElement
                    && xml.LocalName is "p" or "si" or "h")
                {
                    if (text.Length > 0) yield return (location, text.ToString());
                    text.Clear();
                }
            }
            // Any text left when the part ends, outside any closed paragraph, still yields a line.
            if (text.Length > 0) yield return (location, text.ToString());
        }
    }

    private static IEnumerable<(string, string)> Pdf(string path, CancellationToken ct)
    {
        using var document = PdfDocument.Open(path, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        foreach (var page in document.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            string text;
            try { text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { continue; }
            foreach (var line in text.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length > 0) yield return ($"page {page.Number}", t);
            }
        }
    }
}
