using System.Text;
using CaptainsDeck.Core.Diagnostics;
using CaptainsDeck.Core.Text;
using CaptainsDeck.Core.Themes;

namespace CaptainsDeck.Tests.Core;

public class TextThemeTests
{
    [Theory]
    [InlineData("re", "reADME.")]                     // the common run, toward the first name's spelling
    [InlineData("readme.t", "readme.txt")]
    [InlineData("README.", null)]                     // no ground to win
    [InlineData("re*", null)]                         // globs are left alone
    [InlineData("x", null)]
    public void NameCompletion_ExtendsToTheCommonRun(string typed, string? expected)
        => Assert.Equal(expected, NameCompletion.Complete(typed, ["README.md", "src", "readme.txt"]));

    [Theory]
    [InlineData("*.txt;.md;rep", "NOTES.TXT", true)]
    [InlineData("*.txt;.md;rep", "a.mdx", false)]    // a lone extension is *.md, not contains
    [InlineData("*.txt;.md;rep", "my report.pdf", true)]
    [InlineData("*.*", "Makefile", true)]
    [InlineData("", "a", false)]
    [InlineData("caf\u00e9?.txt", "cafe\u0301s.txt", true)]  // composed and decomposed names compare alike
    public void NamePattern_MatchesMasks(string masks, string name, bool expected)
        => Assert.Equal(expected, NamePattern.Parse(masks).IsMatch(name));

    [Fact]
    public void TextSniffer_DetectsEncodingsAndBinary()
    {
        string Detect(byte[] b, params int[] keyboard)
        {
            var e = TextSniffer.DetectEncoding(b, out bool binary, 1252, keyboard);
            return binary ? "binary" : TextSniffer.EncodingName(e) + "/" + e.CodePage;
        }
        Assert.Equal("UTF-8 BOM/65001", Detect([0xEF, 0xBB, 0xBF, (byte)'a']));
        Assert.Equal("UTF-8/65001", Detect(Encoding.UTF8.GetBytes("naïve")));
        Assert.Equal("UTF-16/1200", Detect(Encoding.Unicode.GetBytes("plain text")));
        Assert.Equal("binary", Detect([1, 0, 2, 3, 0, 0, 9]));
        Assert.Equal("windows-1252/1252", Detect(Encoding.Latin1.GetBytes("caf\u00e9 ol\u00e9"), 1251));
        // Runs of high bytes look like another family's page: the keyboard's Cyrillic one.
        Assert.Equal("windows-1251/1251", Detect(Encoding.GetEncoding(1251).GetBytes("Привет мир"), 1252, 1251));
    }

    [Fact]
    public void TextSniffer_HexDumpsSixteenBytesALine()
    {
        byte[] b = [.. "ABCDEFGHIJKLMNOP"u8, 0x00, 0x7F];
        Assert.Equal(
            "00000000  41 42 43 44 45 46 47 48  49 4A 4B 4C 4D 4E 4F 50  ABCDEFGHIJKLMNOP\n" +
            "00000010  00 7F" + new string(' ', 45) + "..\n",
            TextSniffer.Hex(b, b.Length));
    }

    [Fact]
    public void Themes_RoundTripThroughJson()
    {
        foreach (var theme in BuiltInThemes.All())
        {
            string json = theme.ToJson();
            Assert.Equal(json, ThemeDefinition.FromJson(json).ToJson());
        }
        var custom = ThemeDefinition.FromJson("{ \"ID\": \"mine\", // a comment\n \"fontFamilies\": [\"Mono\"], }");
        Assert.Equal(("mine", "Mono", "1E1E1E"), (custom.Id, custom.FontFamilies![0], custom.BackgroundHex));
    }

    [Theory]
    [InlineData("#abc", 255, 0xAA, 0xBB, 0xCC)]
    [InlineData("80112233", 0x80, 0x11, 0x22, 0x33)]
    [InlineData(" ", 255, 255, 0, 255)]
    public void ThemeDefinition_ParsesHexColours(string hex, int a, int r, int g, int b)
        => Assert.Equal(((byte)a, (byte)r, (byte)g, (byte)b), ThemeDefinition.ParseHex(hex));

    [Fact]
    public void Redactor_MasksIdentifyingTextButKeepsLocalHosts()
    {
        string text = "Opened /home/alice/x and /home/bob/y; sftp://bob@files.corp.test:22/p and SFTP://Files.Corp.Test/q, "
            + "mail ann@mail.test, password=hunter2 key AKIAABCDEFGHIJKLMNOP by Alice; http://127.0.0.1:8080 ok";

        string r = Redactor.Redact(text, "/home/alice", "alice");

        Assert.DoesNotContain("files.corp", r, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("hunter2", r);
        Assert.DoesNotContain("ABCDEFGHIJKLMNOP", r);
        Assert.DoesNotContain("bob", r);
        Assert.DoesNotContain("ann", r);
        Assert.Contains("%USERPROFILE%/x", r);
        Assert.Contains("/home/…/y", r);
        Assert.Contains("password=…", r);
        Assert.Contains("by <user>;", r);
        Assert.Contains("http://127.0.0.1:8080", r);
        // The same host gets the same tag, port kept.
        var tags = System.Text.RegularExpressions.Regex.Matches(r, "host-[0-9a-f]{4}").Select(m => m.Value).Distinct();
        Assert.Single(tags);
        Assert.Contains("sftp://…@" + tags.Single() + ":22/p", r);
    }
}
