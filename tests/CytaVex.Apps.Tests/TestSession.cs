using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.Startup;
using CytaVex.Apps.ViewModels;
using CytaVex.Apps.ViewModels.Authorization;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Apps.Views;
using CytaVex.Apps.Views.Home;
using CytaVex.Apps.Tests;

[assembly: AvaloniaTestApplication(typeof(TestSession))]

namespace CytaVex.Apps.Tests;

/// <summary>The headless app, and a fresh session for each test: settings file, backend and desktop lifetime.</summary>
public static class TestSession
{
    public static ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    /// <summary>The headless session sets the app up without a lifetime; the desktop lifetime is handed to that setup
    /// as AppBuilder.SetupWithLifetime would, so windows are tracked in Lifetime.Windows and the program sees it.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(builder, Lifetime);
        return builder;
    }

    /// <summary>Closes the windows of the test before, then starts from an empty settings file and a fresh backend.</summary>
    public static ClassicDesktopStyleApplicationLifetime Start()
    {
        foreach (var window in Lifetime.Windows.ToList())
        {
            if (window is MasterPage masterPage) masterPage.IsAppExitOnClose = false;
            window.Close();
        }
        Lifetime.MainWindow = null;
        AppSettingsManager.UsePath(Path.Combine(Path.GetTempPath(), "cytavex-tests", Guid.NewGuid() + ".json"));
        AppBootstrapper.Configure();
        ApplicationLocalDataProvider.LoginResult = null;
        ApplicationLocalDataProvider.Permissions = null;
        ApplicationLocalDataProvider.CurrentUserRole = null;
        SlidingContentService.Instance.CloseSlidingContent<object>(null);
        // the program's own context: a failure in an async void handler reaches the dispatcher, as it does there
        System.Threading.SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        return Lifetime;
    }

    /// <summary>Pumps the dispatcher until <paramref name="condition"/> holds; false after the timeout.</summary>
    public static async Task<bool> Until(Func<bool> condition, int timeoutMs = 3000)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited >= timeoutMs) return false;
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        return true;
    }

    /// <summary>The start window as the program shows it, switched to its login page as LicensingPageViewModel.GoToApplication does.</summary>
    public static InitialWindowViewModel ShowLoginWindow()
    {
        var vm = new InitialWindowViewModel();
        var window = new InitialWindow { DataContext = vm };
        Lifetime.MainWindow = window;
        window.Show();
        vm.LoginPageVm = (LoginPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(LoginPageViewModel));
        vm.IsLoadLogin = true;
        vm.IsLoadLicense = false;
        return vm;
    }

    /// <summary>Signs in on the login page of a fresh start window; returns the login page.</summary>
    public static async Task<LoginPageViewModel> SignIn(string user, string password, bool rememberMe = false)
    {
        var login = ShowLoginWindow().LoginPageVm!;
        login.Username = user;
        login.Password = password;
        login.RememberMe = rememberMe;
        await login.LoginCommand.Execute();
        return login;
    }

    public static MasterPageViewModel Shell => (MasterPageViewModel)Lifetime.MainWindow!.DataContext!;
}
