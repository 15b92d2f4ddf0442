using System.Text.Json;
using CaptainsDeck.Core.Settings;

namespace CaptainsDeck.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void SettingsStore_SavesCamelCaseJsonWithoutNulls()
    {
        using var tmp = new TempDir();
        var settings = new AppSettings { ConfirmDelete = false, LeftTabs = null };
        settings.AddBookmark("/srv/projects/");
        settings.AddBookmark("/srv/projects", " Work ");   // the same folder is renamed in place
        settings.PushRecent("/srv/a");
        settings.PushRecent("/srv/b");
        settings.PushRecent("/srv/a/");
        string path = Path.Combine(tmp.Path, "new", "settings.json");

        new SettingsStore(path).Save(settings);

        Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
        string text = File.ReadAllText(path);
        Assert.Equal(SettingsStore.ToJson(settings), text);
        var root = JsonDocument.Parse(text).RootElement;
        Assert.False(root.GetProperty("confirmDelete").GetBoolean());
        Assert.False(root.TryGetProperty("leftTabs", out _));
        Assert.Equal("Work", Assert.Single(root.GetProperty("bookmarks").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(new[] { "/srv/a/", "/srv/b" }, root.GetProperty("recentFolders").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void ToolArguments_ExpandsPercentVariables()
    {
        string line = ToolArguments.Expand("%p %N \"%D\" %O %S %% %X %", "/home/u/a b.txt", "/home/u", ["/m/1", "/m/2"], "/other");
        Assert.Equal("/home/u/a b.txt a b.txt \"/home/u\" /other \"/m/1\" \"/m/2\" % %X %", line);
        Assert.Equal("\"/home/u/a b.txt\"", ToolArguments.Expand("%S", "/home/u/a b.txt", "/", [], "/"));
    }

    [Fact]
    public void CommandTemplate_FillsQuotedPathsAndSplitsTheProgram()
    {
        var values = new Dictionary<string, string> { ["src"] = "/a/x y", ["dst"] = "/b" };
        Assert.Equal("diff \"/a/x y\" \"/b\"", CommandTemplate.Fill("diff \"{SRC}\" {dst}", values));
        Assert.True(CommandTemplate.Mentions("x {Dst}", "dst"));
        Assert.Equal(("/opt/my tool/run", "-a {src}"), CommandTemplate.Split("\"/opt/my tool/run\"  -a {src}"));
        Assert.Equal(("vi", ""), CommandTemplate.Split(" vi "));
    }

    [Fact]
    public void EditorRules_PickTheLastRuleForTheExtension()
    {
        var rules = EditorRules.Parse("txt, *.log = \"/usr/bin/ed\"; md=vi; =x; txt=nano; bad");
        Assert.Equal("nano", EditorRules.EditorFor("/a/NOTES.TXT", rules, "def"));
        Assert.Equal("/usr/bin/ed", EditorRules.EditorFor("x.log", rules, "def"));
        Assert.Equal("def", EditorRules.EditorFor("Makefile", rules, "def"));
        Assert.True(new ExternalTool("t", "p", "") { Extensions = "*.TXT; .md" }.AppliesTo("a.md"));
        Assert.False(new ExternalTool("t", "p", "") { Extensions = "txt" }.AppliesTo("a.tar.gz"));
    }

    [Theory]
    [InlineData("files.example/dl/", "/pub/", "/pub/a b/c#1.txt", "https://files.example/dl/a%20b/c%231.txt")]
    [InlineData("http://h", "", "x", "http://h/x")]
    [InlineData("http://h", "/pub", "/pub", "http://h/")]
    [InlineData("http://h", "/pub", "/public/x", null)]
    [InlineData(" ", "/", "/x", null)]
    public void ConnectionUrl_MapsPathsUnderTheStartFolder(string baseUrl, string start, string item, string? expected)
        => Assert.Equal(expected, ConnectionUrl.Build(baseUrl, start, item));

    [Fact]
    public void WindowsTerminalSchemes_ReadsCompleteSchemesFromJsonc()
    {
        string[] keys = ["black", "red", "green", "yellow", "blue", "purple", "cyan", "white",
            "brightBlack", "brightRed", "brightGreen", "brightYellow", "brightBlue", "brightPurple", "brightCyan", "brightWhite"];
        string palette = string.Join(", ", keys.Select((k, i) => $"\"{k}\": \"#0000{i:X2}\""));
        string json = "{ // Windows Terminal\n \"schemes\": [\n"
            + "{ \"name\": \"One Half Dark!\", \"background\": \"#282C34\", \"foreground\": \"#DCDFE4\", " + palette + " },\n"
            + "{ \"name\": \"Broken\", \"background\": \"#000000\", \"foreground\": \"#FFFFFF\", \"black\": \"#000\" },\n], }";

        var scheme = Assert.Single(WindowsTerminalSchemes.Parse(json));

        Assert.Equal(("wt-one-half-dark", "#282C34", "#DCDFE4", "#000008", 16), (scheme.Id, scheme.Bg, scheme.Cursor, scheme.Sel, scheme.Ansi.Count));
        Assert.Empty(WindowsTerminalSchemes.Parse("{ \"schemes\": {} }"));
    }

    [Fact]
    public void ShortcutMap_AddsRecordsAndResetsShortcuts()
    {
        var custom = new Dictionary<string, string>();
        var removed = new List<string>();
        var map = new ShortcutMap([new("Copy", "Edit", ["Ctrl+C"]), new("Refresh", "View", ["F5", "Ctrl+R"])], custom, removed);

        map.Record("Copy", "Ctrl+K");
        Assert.Equal(new[] { "Ctrl+K" }, map.KeysOf("Copy"));
        Assert.True(map.IsSwitchedOff("ctrl+c"));
        Assert.Null(map.OwnerOf("Ctrl+C"));

        map.Add("Copy", "f5");                          // taking another command's key displaces it there
        Assert.Equal(new[] { "Ctrl+R" }, map.KeysOf("Refresh"));
        Assert.Equal("Copy", map.OwnerOf("F5"));
        Assert.False(map.IsDefault("Refresh"));

        map.Reset("Copy");
        Assert.Equal(new[] { "Ctrl+C" }, map.KeysOf("Copy"));
        Assert.True(map.IsDefault("Refresh"));
        Assert.False(map.AnythingChanged);
    }
}
