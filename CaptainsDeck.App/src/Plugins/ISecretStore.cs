namespace CaptainsDeck.App.Plugins;

/// <summary>Named secrets kept outside the settings file: plugin secrets and saved server passwords.</summary>
public interface ISecretStore
{
    string? Get(string name);
    void Set(string name, string value);
    /// <summary>Removing a name that isn't there does nothing.</summary>
    void Remove(string name);
    /// <summary>The names that start with <paramref name="prefix"/>.</summary>
    IEnumerable<string> Keys(string prefix);
}
