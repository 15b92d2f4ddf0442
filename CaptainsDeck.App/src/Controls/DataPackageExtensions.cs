using Windows.ApplicationModel.DataTransfer;

namespace CaptainsDeck.App.Controls;

/// <summary>Fills a clipboard package inline, so it can be built and handed on in one expression.</summary>
internal static class DataPackageExtensions
{
    public static DataPackage With(this DataPackage package, Action<DataPackage> fill)
    {
        fill(package);
        return package;
    }
}
