/*
 * Code-behind for the window; InitializeComponent loads its XAML layout.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.Authorization;

public partial class ForcedPasswordChangeWindow : Window
{
    public ForcedPasswordChangeWindow()
    {
        InitializeComponent();
    }
}
