namespace CaptainsDeck.Plugins;

/// <summary>
/// What a plugin can ask the application to do.
/// </summary>
public interface IPluginHost
{
    /// <summary>
    /// The level is a plain string; this interface sets no fixed list of levels.
    /// </summary>
    void Log(string pluginId, string level, string message);

    /// <summary>
    /// Shows the user a short notification: a line, never a question (<see cref="ConfirmAsync"/> asks one).
    /// </summary>
    void Notify(string pluginName, string title, string message);

    /// <summary>Lets the user pick one of <paramref name="items"/>; null if they cancel.</summary>
    Task<string?> QuickPickAsync(string pluginName, string title, string placeholder, IReadOnlyList<string> items);

    /// <summary>Asks for a line of text; null if they cancel. <paramref name="value"/> is the default.</summary>
    Task<string?> InputBoxAsync(string pluginName, string title, string placeholder, string value);

    /// <summary>The clipboard as text, or null when it holds none.</summary>
    Task<string?> ClipboardReadAsync();

    Task ClipboardWriteAsync(string text);

    bool ShellCommandsEnabled { get; }

    /// <summary>One of this plugin's <c>settings</c> entries as the user set it.</summary>
    string? GetSetting(string key);

    /// <summary>The names this plugin's <c>settings</c> are filed under, for reading the whole form at once.</summary>
    IReadOnlyList<string> SettingKeys();

    /// <summary>
    /// The plugin added, changed or removed a status bar item.
    /// </summary>
    void StatusBarChanged(string pluginId, string itemId, string title, string icon, bool removed);

    /// <summary>
    /// A filesystem took a scheme: panes can now show and copy out of any path under <c>scheme://</c>.
    /// </summary>
    void RegisterProvider(CaptainsDeck.Core.Vfs.IZenithProvider provider);

    /// <summary>
    /// This is undone by scheme alone, not by the provider object that RegisterProvider took.
    /// </summary>
    void UnregisterProvider(string scheme);

    /// <summary>
    /// Shows data as a table: columns and rows the shell draws itself, with an optional summary line.
    /// </summary>
    void ShowTable(string pluginName, string title, IReadOnlyList<string> columns,
                   IReadOnlyList<IReadOnlyList<string>> rows, string? summary) { }

    /// <summary>
    /// A one-shot report: prose with line breaks, shown as what it says rather than as something to
    /// parse columns out of.
    /// </summary>
    void ShowReport(string pluginName, string title, string text) { }

    /// <summary>
    /// Asks the user to confirm something. False means no.
    /// </summary>
    Task<bool> ConfirmAsync(string pluginName, string title, string message, string confirmTitle, bool destructive)
        => Task.FromResult(false);

    /// <summary>
    /// Metadata for <paramref name="path"/> as JSON; <c>{}</c> where there is none.
    /// </summary>
    Task<string> MetadataAsync(string path) => Task.FromResult("{}");

    /// <summary>
    /// An input box with a prompt of its own and an optional masked mode. By default it falls back to the
    /// four-argument box, prompting with <c>message</c>, or with <c>placeholder</c> where the message is empty.
    /// </summary>
    Task<string?> InputBoxAsync(string pluginName, string title, string message,
                                string placeholder, string value, bool secure)
        => InputBoxAsync(pluginName, title, message.Length > 0 ? message : placeholder, value);

    /// <summary>Reveals a file or folder in the shell.</summary>
    void OpenLocation(string path) { }

    /// <summary>
    /// A host that doesn't override this reports "0.0.0".
    /// </summary>
    string AppVersion => "0.0.0";

    /// <summary>
    /// What a credential store holds for this plugin under this key, or null where nothing can hold one.
    /// </summary>
    string? SecretGet(string pluginId, string key) => null;

    /// <summary>
    /// Stores one string under this plugin's key. Throws where nothing is running to hold it.
    /// </summary>
    void SecretSet(string pluginId, string key, string value)
        => throw new PluginException("Secrets can't be kept here");

    /// <summary>
    /// By default this does nothing and throws nothing, unlike SecretSet, so deleting a key never
    /// stored, or where no store exists, quietly succeeds.
    /// </summary>
    void SecretDelete(string pluginId, string key) { }

    /// <summary>
    /// Removes every secret this plugin stored.
    /// </summary>
    void SecretsRemoveAll(string pluginId) { }
}
