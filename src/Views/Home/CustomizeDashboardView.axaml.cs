/*
 * Code-behind for the dashboard customisation view; loads its XAML layout.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.Home;

public partial class CustomizeDashboardView : UserControl
{
    public CustomizeDashboardView()
    {
        InitializeComponent();
    }
}
