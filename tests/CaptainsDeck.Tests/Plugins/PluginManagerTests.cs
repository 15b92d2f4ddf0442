/*
 * Runs plugins as the app does: each test writes a manifest and a main.js to a source folder,
 * installs it through PluginManager, activates it and then calls into its runtime, with a test
 * host recording notes, status items and registered locations. Every test class instance gets its
 * own root folder holding source, plugins and data folders, and Dispose shuts the manager down
 * before deleting that root. Helpers install either the example plugin or a small one built from a
 * permission list and a script. The tests cover installing, manifest checks, permissions, menu
 * filtering, plugin locations, event routing, script failures and deactivation.
 */
using System.IO.Compression;
using CaptainsDeck.Plugins;

namespace CaptainsDeck.Tests.Plugins;

/// <summary>
/// Plugins as the app runs them: written to a folder, installed and started by PluginManager, which
/// hands them this test's host.
/// </summary>
public sealed class PluginManagerTests : IDisposable
{
    /// <summary>
    /// The example plugin asks for four permissions and wakes on opening a Markdown file; its
    /// second menu item is limited to the md extension.
    /// </summary>
    private const string ExampleManifest = """
        {
          "id": "example.hello-deck",
          "name": "Hello Deck",
          "version": "1.0.0",
          "description": "Says hello, counts selected files and serves a small hello:// location.",
          "author": "Example",
          "main": "main.js",
          "permissions": ["contextMenu", "notifications", "statusBar", "providers"],
          "activationEvents": ["onFileOpen:*.md"],
          "contributes": {
            "commands": [{ "id": "hello.say", "title": "Say hello", "category": "Hello" }],
            "keybindings": [{ "key": "Ctrl+Alt+H", "command": "hello.say" }],
            "contextMenus": [
              { "id": "hello.count", "title": "Count selected files", "when": "hasFile" },
              { "id": "hello.md", "title": "Hello, Markdown", "when": "extension:md", "group": "2",
                "scopes": ["selection", "provider"] }
            ]
          }
        }
        """;

    /// <summary>
    /// The script registers a command, two menu handlers, a fileOpen listener, a status item and a
    /// hello location whose folders table serves / and /docs and throws for any other path.
    /// </summary>
    private const string ExampleMain = """
        exports.activate = function (deck) {
          deck.registerCommand("hello.say", () => deck.notify("Hello", "from " + deck.name));
          deck.onMenuItem("hello.count", files => deck.notify("Selection", files.length + " item(s)"));
          deck.onMenuItem("hello.md", files => deck.notify("Markdown", files[0].name));
          deck.on("fileOpen", path => deck.notify("Opened", path.split(/[\\/]/).pop()));
          deck.statusBar.set("hello", { title: "Hello", onClick: () => deck.notify("Clicked", "") });

          const folders = {
            "/": [{ name: "greeting.txt", size: 6 }, { name: "docs", isDirectory: true }],
            "/docs": [{ name: "inner.txt", size: 5 }],
          };
          deck.registerProvider("hello", "Hello", {
            ls: path => {
              if (!folders[path]) throw new Error("no such folder: " + path);
              return folders[path];
            },
            read: path => path === "/docs/inner.txt" ? "inner" : "hello!",
          });
        };
        """;

    private const string ExampleId = "example.hello-deck";

    /// <summary>
    /// A GUID in the folder name keeps instances from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cd-plugins-" + Guid.NewGuid().ToString("N"));
    private readonly TestPluginHost _host = new();
    private readonly PluginManager _manager;

    public PluginManagerTests()
    {
        _manager = new PluginManager(_host, Path.Combine(_root, "plugins"), Path.Combine(_root, "data"));
    }

    public void Dispose()
    {
        // Shutting the manager down first stops the running plugins before their files are
        // deleted.
        _manager.ShutdownAsync().GetAwaiter().GetResult();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Sources go under src, outside PluginsDir, so Install has to copy them in.
    /// </summary>
    private string WritePlugin(string folder, string manifest, string main)
    {
        var dir = Path.Combine(_root, "src", folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(dir, "main.js"), main);
        return dir;
    }

    /// <summary>A plugin with these permissions and activation events whose script is <paramref name="main"/>.</summary>
    private async Task<PluginInfo> StartAsync(string id, string permissions, string main, string events = "")
    {
        // The $$ raw string keeps single braces literal; an empty permissions or events argument
        // yields an empty JSON array.
        var manifest = $$"""{ "id": "{{id}}", "name": "{{id}}", "permissions": [{{permissions}}], "activationEvents": [{{events}}] }""";
        // Install returns the plugin's id.
        Assert.Equal(id, _manager.Install(WritePlugin(id, manifest, main)));
        // ActivateAsync returns null on success and an error text otherwise.
        Assert.Null(await _manager.ActivateAsync(id));
        return _manager.Find(id)!;
    }

    private async Task<PluginInfo> StartExampleAsync()
    {
        _manager.Install(WritePlugin("hello", ExampleManifest, ExampleMain));
        Assert.Null(await _manager.ActivateAsync(ExampleId));
        return _manager.Find(ExampleId)!;
    }

    [Fact]
    public void InstallsTheExampleFromAFolderAndFromAZip()
    {
        var folder = WritePlugin("hello", ExampleManifest, ExampleMain);
        Assert.Equal(ExampleId, _manager.Install(folder));
        var info = _manager.Find(ExampleId)!;
        Assert.Equal("Hello Deck", info.Name);
        Assert.True(File.Exists(Path.Combine(_manager.PluginsDir, ExampleId, "main.js")));

        // The zip holds the plugin inside a wrapper folder, as zipping a folder does.
        var zip = Path.Combine(_root, "hello.zip");
        // includeBaseDirectory puts every file one folder down, so the manifest is not at the
        // zip's root.
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Fastest, includeBaseDirectory: true);
        // PeekId reads the id without installing anything.
        Assert.Equal(ExampleId, PluginManager.PeekId(zip));
        // A second manager with its own plugins folder installs the same plugin from the zip.
        var other = new PluginManager(_host, Path.Combine(_root, "plugins2"), Path.Combine(_root, "data"));
        Assert.Equal(ExampleId, other.Install(zip));
        Assert.Equal(["contextMenu", "notifications", "statusBar", "providers"], other.Find(ExampleId)!.Manifest!.Permissions);
    }

    [Fact]
    public void ABadManifestIsRefusedOnInstallAndListedAsBroken()
    {
        // PluginException is what the app's install catches; a folder name must not climb out.
        var evil = WritePlugin("evil", """{ "id": "../evil" }""", "");
        // An id holding .. is refused with a PluginException whose message names the id field.
        Assert.Contains("\"id\"", Assert.Throws<PluginException>(() => _manager.Install(evil)).Message);
        Assert.Null(PluginManager.PeekId(evil));

        // The broken plugin is written straight into PluginsDir, so Discover finds it there
        // without any Install.
        var broken = Path.Combine(_manager.PluginsDir, "broken");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "manifest.json"), "{");
        _manager.Discover();
        var info = Assert.Single(_manager.Plugins);
        // With no readable manifest the folder name serves as the id, and the error is kept on the
        // entry.
        Assert.Equal(("broken", null), (info.Id, info.Manifest));
        Assert.StartsWith("manifest.json can't be read", info.Error);
    }

    [Fact]
    public async Task ARunningPluginsCommandCallsTheHost()
    {
        await StartExampleAsync();

        var command = Assert.Single(_manager.Commands());
        Assert.Equal(("hello.say", "Hello"), (command.Command.Id, command.Command.Category));
        // RunCommandAsync returns true once a registered handler runs.
        Assert.True(await command.Plugin.Runtime!.RunCommandAsync("hello.say"));
        // NextNoteAsync takes the index of the note to wait for, counted from the first.
        Assert.Equal(("Hello", "from Hello Deck"), await _host.NextNoteAsync(0));
        // An id the plugin never registered gives false, not an exception.
        Assert.False(await command.Plugin.Runtime.RunCommandAsync("hello.unknown"));
    }

    [Fact]
    public async Task AHostCallWithoutItsPermissionIsRefused()
    {
        var p = await StartAsync("bare", "", """
            exports.activate = deck => deck.registerCommand("go", () => deck.notify("Hi", ""));
            """);

        // Registering the command needs no permission, so activation succeeds; the refusal comes
        // only when the handler calls deck.notify.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => p.Runtime!.RunCommandAsync("go"));
        Assert.Equal("bare can't use deck.notify: its manifest doesn't ask for the 'notifications' permission",
            PluginRuntime.Describe(e).Split('\n')[0]);
        // The refused call leaves no note on the host.
        Assert.Empty(_host.Notes);
    }

    [Fact]
    public async Task ContextMenuItemsFollowTheirWhenClauses()
    {
        await StartExampleAsync();
        // The selection as the app's PluginService.SelectionOf describes it.
        string[] Titles(WhenClause.Selection s) => _manager.MenuItemsFor(s).Select(m => m.Item.Title).ToArray();
        var oneMarkdown = new WhenClause.Selection(1, false, false, true, "md", "read.md");
        var twoFiles = new WhenClause.Selection(2, false, false, true, "txt", "a.txt");

        // Both items match one md file, in manifest order; two txt files match only the hasFile
        // item.
        Assert.Equal(["Count selected files", "Hello, Markdown"], Titles(oneMarkdown));
        Assert.Equal(["Count selected files"], Titles(twoFiles));
        // This selection, with its flags changed and no extension, matches neither item.
        Assert.Empty(Titles(new WhenClause.Selection(1, true, true, false, null, "docs")));

        var count = _manager.MenuItemsFor(twoFiles).Single();
        // FilesJson turns file tuples into the array the script's handler receives as files.
        var files = PluginManager.FilesJson([("a.txt", "/tmp/a.txt", false, 1, DateTime.UtcNow, false),
                                             ("b.md", "/tmp/b.md", false, 1, DateTime.UtcNow, false)]);
        Assert.True(await count.Plugin.Runtime!.RunMenuItemAsync(count.Item.Id, files));
        // The handler counts files.length, so two entries give 2 item(s).
        Assert.Equal(("Selection", "2 item(s)"), await _host.NextNoteAsync(0));
    }

    [Fact]
    public async Task APluginLocationIsListedAndCopiedOut()
    {
        await StartExampleAsync();
        var location = Assert.IsType<JsProvider>(_host.Registry.Resolve("hello://"));

        var items = location.List("hello://", CancellationToken.None);
        Assert.Equal(["greeting.txt", "docs"], items.Select(i => i.Name));
        var target = Directory.CreateDirectory(Path.Combine(_root, "out")).FullName;
        // Fetch descends into docs through ls /docs and writes each file from the script's read.
        location.Fetch(items, target);
        Assert.Equal("hello!", File.ReadAllText(Path.Combine(target, "greeting.txt")));
        Assert.Equal("inner", File.ReadAllText(Path.Combine(target, "docs", "inner.txt")));

        // A script error reaches the pane as the exception its caller catches.
        var e = Assert.Throws<PluginException>(() => location.List("hello://nowhere", CancellationToken.None));
        // The script's Error message is carried over as the PluginException's message.
        Assert.StartsWith("no such folder: /nowhere", e.Message);
    }

    [Fact]
    public async Task AnEventReachesOnlyPluginsWhoseActivationEventsWantIt()
    {
        await StartExampleAsync();
        // This script has no exports.activate; its top-level calls register the listeners as the
        // script loads.
        await StartAsync("folders", "\"notifications\"", """
            deck.on("fileOpen", path => deck.notify("folders saw a file", path));
            deck.on("directoryOpen", path => deck.notify("folders saw a folder", path));
            """, "\"onDirectoryOpen\"");

        // Only the Markdown path fits the example's onFileOpen:*.md, and the folders plugin wakes
        // only for onDirectoryOpen, so notes.txt produces no note.
        _manager.Emit("fileOpen", "/tmp/notes.txt");
        _manager.Emit("fileOpen", "/tmp/README.md");
        Assert.Equal(("Opened", "README.md"), await _host.NextNoteAsync(0));
        _manager.Emit("directoryOpen", "/tmp");
        Assert.Equal(("folders saw a folder", "/tmp"), await _host.NextNoteAsync(1));
        // The pause gives any wrongly delivered event time to arrive before the notes are counted.
        await Task.Delay(200);
        Assert.Equal(2, _host.Notes.Count);
    }

    [Fact]
    public async Task ThrowingAndLoopingScriptsAreDescribedAndThePluginGoesOn()
    {
        var p = await StartAsync("faulty", "\"notifications\"", """
            deck.registerCommand("boom", () => { throw new Error("kaput"); });
            deck.registerCommand("spin", () => { for (;;) {} });
            deck.registerCommand("fine", () => deck.notify("still here", ""));
            """);

        // As PluginService runs a command: any failure is caught and shown through Describe.
        async Task<string> Run(string id)
        {
            try { await p.Runtime!.RunCommandAsync(id); return "no error"; }
            catch (Exception e) { return PluginRuntime.Describe(e); }
        }
        Assert.Equal("kaput", (await Run("boom")).Split('\n')[0]);
        // The endless loop is stopped at a time limit and reported with the plugin's id.
        Assert.Equal("faulty took too long and was stopped", await Run("spin"));
        Assert.Equal("no error", await Run("fine"));
        // After one handler threw and another was stopped, the plugin still runs its remaining
        // commands.
        Assert.Equal(("still here", ""), await _host.NextNoteAsync(0));

        // A start that fails leaves the plugin off, with the reason on it.
        _manager.Install(WritePlugin("broken", """{ "id": "broken" }""", "exports.activate = () => { for (;;) {} };"));
        // The failure text is returned by ActivateAsync and also stored on the plugin.
        Assert.Equal("broken took too long and was stopped", await _manager.ActivateAsync("broken"));
        var broken = _manager.Find("broken")!;
        Assert.False(broken.IsActive);
        Assert.Equal("broken took too long and was stopped", broken.Error);
    }

    [Fact]
    public async Task DeactivateRemovesTheLocationAndTheStatusItem()
    {
        var p = await StartExampleAsync();
        Assert.Equal("Hello", _host.StatusItems["hello"]);
        // StatusItemClicked runs the onClick the script gave with statusBar.set.
        p.Runtime!.StatusItemClicked("hello");
        Assert.Equal(("Clicked", ""), await _host.NextNoteAsync(0));

        await _manager.DeactivateAsync(ExampleId);

        Assert.False(p.IsActive);
        Assert.Empty(_host.StatusItems);
        // Once deactivated, the hello scheme is gone, and resolving it throws.
        Assert.Throws<InvalidOperationException>(() => _host.Registry.Resolve("hello://"));
    }
}
