using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace CaptainsDeck.App;

/// <summary>
/// What App.xaml and the XAML compiler would add to <see cref="App"/>, written by hand: the app
/// builds without the XAML compiler (it can't run on every build machine), and there is no .xaml.
/// It merges WinUI's control resources (control templates, InfoBar, AccentButtonStyle,
/// SystemAccentColor …) and answers XAML type lookups through WinUI's own metadata provider, which
/// those resources and the data templates built with XamlReader need.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _xamlTypes = new();

    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    public IXamlType GetXamlType(Type type) => _xamlTypes.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _xamlTypes.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _xamlTypes.GetXmlnsDefinitions();
}
