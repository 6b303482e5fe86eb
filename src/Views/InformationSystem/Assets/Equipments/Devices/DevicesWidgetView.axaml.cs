/*
 * Code-behind for the devices widget; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.InformationSystem.Assets.Equipments.Devices;

public partial class DevicesWidgetView : UserControl
{
    public DevicesWidgetView()
    {
        InitializeComponent();
    }
}
