/*
 * Registers the Equipments module: a search provider in the service container, a menu page under
 * the Assets category, and two dashboard widgets. ToSidebarItem is the one way both the search
 * results and the page turn a piece of equipment into a sidebar item. Its Key is the full type
 * name of EquipmentsViewModel and its EntityId is the equipment's Id, so opening from a search and
 * recording a recent item produce matching items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments.Devices;
using CytaVex.Company.Services;
using CytaVex.Equipments;
using CytaVex.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;

/// <summary>The Equipments module: its page, its search and its two dashboard widgets.</summary>
public static class EquipmentsModule
{
    public const string EntityType = "Equipment";

    public static void Register(IServiceCollection services, ModuleCatalog modules)
    {
        // It is registered as a singleton, so one provider serves every search. It reads the
        // current company at each call, not once when it is built.
        services.AddSingleton<ISearchProvider, EquipmentSearchProvider>();
        modules.MenuContributions.Add(new MenuContribution("Equipments", "Assets", typeof(EquipmentsViewModel),
            "M22.7,19L13.6,9.9C14.5,7.6 14,4.9 12.1,3C10.1,1 7.1,0.6 4.7,1.7L9,6L6,9L1.6,4.7C0.4,7.1 0.9,10.1 2.9,12.1C4.8,14 7.5,14.5 9.8,13.6L18.9,22.7C19.3,23.1 19.9,23.1 20.3,22.7L22.6,20.4C23.1,20 23.1,19.3 22.7,19Z"));
        modules.DashboardContributions.Add(new DashboardContribution(typeof(EquipmentCountWidgetViewModel), 0, 140));
        modules.DashboardContributions.Add(new DashboardContribution(typeof(DevicesWidgetViewModel), 1, 200));
    }

    /// <summary>The sidebar item that opens one piece of equipment on the Equipments page.</summary>
    public static SidebarEntityItem ToSidebarItem(EquipmentDto equipment) =>
        new(equipment.Name, EntityType, typeof(EquipmentsViewModel).FullName!, equipment.Id);
}

/// <summary>Equipment of the current company whose name matches the term.</summary>
public sealed class EquipmentSearchProvider : ISearchProvider
{
    private readonly IEquipmentAppService _equipment;
    private readonly ICompanyContextService _company;

    public EquipmentSearchProvider(IEquipmentAppService equipment, ICompanyContextService company)
    {
        _equipment = equipment;
        _company = company;
    }

    /// <summary>
    /// There are no fixed entries; this provider only contributes results through SearchAsync.
    /// </summary>
    public IEnumerable<SearchEntry> GetStaticEntries() => [];

    /// <summary>
    /// The company is read at each search, so switching company changes the results without a new
    /// provider. When a hit's callback runs, it casts navigation.Host to MasterPageViewModel
    /// unchecked. The host must therefore be that type for the entry to open.
    /// </summary>
    public async Task<IReadOnlyList<SearchEntry>> SearchAsync(string term)
    {
        var found = await _equipment.SearchByNameAsync(_company.CurrentCompanyId ?? 0, term);
        return found.Select(e => new SearchEntry(e.Name, "Equipments",
            navigation => ((MasterPageViewModel)navigation.Host).OpenEntityAsync(EquipmentsModule.ToSidebarItem(e)),
            e.Kind + " · ")).ToList();
    }
}
