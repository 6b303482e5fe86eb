using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.Startup;
using CytaVex.Apps.Views.Home;
using CytaVex.Apps.Tests;

[assembly: AvaloniaTestApplication(typeof(TestSession))]

namespace CytaVex.Apps.Tests;

/// <summary>The headless app, and a fresh session for each test: settings file, backend and desktop lifetime.</summary>
public static class TestSession
{
    public static ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure(() => new App { ApplicationLifetime = Lifetime })
        .UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();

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
}
