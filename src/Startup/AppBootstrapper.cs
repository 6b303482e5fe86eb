using CytaVex.Apps.MVVM.Activation;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.ViewModels.Authorization;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;
using CytaVex.Backend;
using CytaVex.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace CytaVex.Apps.Startup;

/// <summary>Registers the program's services and the contributions of its modules.</summary>
public static class AppBootstrapper
{
    public const string LicenseProductId = "cytavex-suite";

    public static ModuleCatalog Modules { get; } = new();

    /// <summary>Builds the container anew, with a backend freshly read from its seed beside the program.</summary>
    public static void Configure()
    {
        var services = new ServiceCollection();
        services.AddInProcessBackend();
        services.AddSingleton<ICryptlexService>(new CryptlexService(LicenseProductId));
        Modules.MenuContributions.Clear();
        Modules.DashboardContributions.Clear();
        EquipmentsModule.Register(services, Modules);
        Modules.MenuContributions.Add(new MenuContribution("SignOut", "Account", typeof(LoginPageViewModel),
            "M10,17V14H3V10H10V7L15,12L10,17M10,2H19A2,2 0 0,1 21,4V20A2,2 0 0,1 19,22H10A2,2 0 0,1 8,20V18H10V20H19V4H10V6H8V4A2,2 0 0,1 10,2Z")
        {
            HasRedHoverBackground = true
        });
        ApplicationServiceProvider.Services = services.BuildServiceProvider();
    }
}
