namespace CaptainsDeck.Plugins;

/// <summary>
/// A plugin, its manifest or a call into it failed in a way the user can be told about. The message
/// is meant to be shown as it is.
/// </summary>
public sealed class PluginException : Exception
{
    public PluginException(string message) : base(message) { }
}
