using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaptainsDeck.App;

/// <summary>
/// What MainWindow.xaml would declare, written by hand (the app builds without the XAML compiler):
/// the window's content <see cref="OuterGrid"/> with three rows — the title row, the update
/// notice, and <see cref="RootGrid"/>, which holds everything else and whose own rows the layout
/// code adds.
/// </summary>
public sealed partial class MainWindow
{
    private Grid OuterGrid = null!;
    private Grid TitleRow = null!;
    private Grid RootGrid = null!;

    private void InitializeComponent()
    {
        TitleRow = new Grid { Height = 36 };
        RootGrid = new Grid();
        OuterGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children = { TitleRow, RootGrid },
        };
        Grid.SetRow(RootGrid, 2);
        Content = OuterGrid;
    }
}
