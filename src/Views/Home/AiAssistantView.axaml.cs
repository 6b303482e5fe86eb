/*
 * Code-behind for the assistant view; InitializeComponent loads its XAML.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.Views.Home;

public partial class AiAssistantView : UserControl
{
    public AiAssistantView()
    {
        InitializeComponent();
    }
}
