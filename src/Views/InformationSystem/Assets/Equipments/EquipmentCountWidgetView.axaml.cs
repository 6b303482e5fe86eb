/*
 * Code-behind for the equipment count widget; InitializeComponent loads its XAML layout.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.InformationSystem.Assets.Equipments;

public partial class EquipmentCountWidgetView : UserControl
{
    public EquipmentCountWidgetView()
    {
        InitializeComponent();
    }
}
