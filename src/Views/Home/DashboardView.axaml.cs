/*
 * Code-behind for the dashboard view; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.Home;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
