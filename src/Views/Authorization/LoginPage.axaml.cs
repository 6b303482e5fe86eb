/*
 * Code-behind for the login page; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.Authorization;

public partial class LoginPage : UserControl
{
    public LoginPage()
    {
        InitializeComponent();
    }
}
