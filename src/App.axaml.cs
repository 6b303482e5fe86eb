using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CytaVex.Apps.Startup;
using CytaVex.Apps.ViewModels;
using CytaVex.Apps.Views;

namespace CytaVex.Apps;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        AppBootstrapper.Configure();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new InitialWindow { DataContext = new InitialWindowViewModel() };
        base.OnFrameworkInitializationCompleted();
    }
}
