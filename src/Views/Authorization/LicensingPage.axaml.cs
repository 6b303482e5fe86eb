/*
 * Code-behind for the licensing page; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.Authorization;

public partial class LicensingPage : UserControl
{
    public LicensingPage()
    {
        InitializeComponent();
    }
}
