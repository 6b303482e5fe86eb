/*
 * Code-behind for the equipment page; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.InformationSystem.Assets.Equipments;

public partial class EquipmentsView : UserControl
{
    public EquipmentsView()
    {
        InitializeComponent();
    }
}
