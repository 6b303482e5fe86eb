using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
using CytaVex.Apps.ViewModels.Authorization;
using CytaVex.Apps.Startup;
using CytaVex.Apps.Views.Home;
using CytaVex.Apps.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestSession))]

namespace CytaVex.Apps.Tests;

/// <summary>The headless app, and a fresh session for each test: settings file, backend and desktop lifetime.</summary>
public static class TestSession
{
    public static ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI()
        // the headless session starts the app without a lifetime; the program's own code looks for a desktop one
        .AfterSetup(b => typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(b.Instance, Lifetime));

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
        return Lifetime;
    }

    /// <summary>Signs in through the login page as the program does, and returns the main window that opens.</summary>
    public static async Task<MasterPage> SignInAsync(string user = "admin", string password = "Admin#2026")
    {
        var login = (LoginPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(LoginPageViewModel));
        login.Username = user;
        login.Password = password;
        await login.LoginCommand.Execute();
        Dispatcher.UIThread.RunJobs();
        return (MasterPage)Lifetime.MainWindow!;
    }

    /// <summary>Runs the UI jobs until <paramref name="condition"/> holds, for at most two seconds.</summary>
    public static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 40 && !condition(); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(condition());
    }
}
