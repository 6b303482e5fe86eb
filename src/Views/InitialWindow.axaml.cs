/*
 * Code-behind for the start window; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views;

public partial class InitialWindow : Window
{
    public InitialWindow()
    {
        InitializeComponent();
    }
}
