/*
 * Covers the home dashboard, the equipment list and the shell's search. The dashboard tests set
 * the saved widget order and hidden list in AppSettingsManager and sometimes add contributions to
 * AppBootstrapper.Modules. They then read the resulting widgets by view model type name, and the
 * customize test works through the panel that SlidingContentService holds. The search tests type
 * into SearchViewModel, wait for IsSearching to drop and compare results as category and page name
 * pairs. Signed-in tests navigate and read recent items through TestSession.Shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.Startup;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments.Devices;
using CytaVex.Modularity;
using ReactiveUI;
using Xunit;

namespace CytaVex.Apps.Tests;

/// <summary>
/// A widget whose constructor always throws; the dashboard theory adds it to show that a widget
/// that cannot be built is left out while the others still appear.
/// </summary>
public class BrokenWidgetViewModel
{
    public BrokenWidgetViewModel() => throw new InvalidOperationException("this widget cannot be built");
}

/// <summary>
/// An empty widget with no saved place, used to check where an unplaced widget is slotted in.
/// </summary>
public class SpareWidgetViewModel;

public class DashboardSearchTests
{
    /// <summary>
    /// Widget keys are view model type names, the form the saved order and hidden list use.
    /// </summary>
    private const string Count = nameof(EquipmentCountWidgetViewModel), Devices = nameof(DevicesWidgetViewModel);

    /// <summary>
    /// Minimal routing host, so a DashboardViewModel can be built without opening the shell.
    /// </summary>
    private sealed class Screen : IScreen
    {
        public RoutingState Router { get; } = new();
    }

    private static string[] Shown(DashboardViewModel dashboard) => [.. dashboard.Widgets.Select(w => w.ViewModel.GetType().Name)];

    /// <summary>Types a term and waits out the throttle until its search has run.</summary>
    private static async Task Find(SearchViewModel search, string term)
    {
        search.SearchText = term;
        Assert.True(await TestSession.Until(() => !search.IsSearching));
    }

    private static string[] Results(SearchViewModel search) =>
        [.. search.FilteredSearchResults.Select(r => $"{r.Category}:{r.PageName}")];

    /// <summary>
    /// The admin sees both widgets in saved order, Devices first, and hiding Devices leaves Count.
    /// The viewer gets only Count, so the Devices widget needs a permission the viewer lacks. The
    /// throwing widget shows in no row.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("admin", "Admin#2026", null, new[] { Devices, Count })]
    [InlineData("admin", "Admin#2026", Devices, new[] { Count })]
    [InlineData("viewer", "Viewer#2026", null, new[] { Count })]
    public async Task DashboardShowsTheAllowedVisibleWidgetsInSavedOrder(string user, string password, string? hidden, string[] shown)
    {
        TestSession.Start();
        var settings = AppSettingsManager.Instance.Settings;
        settings.DashboardWidgetOrder = new() { [Devices] = 0, [Count] = 1 };
        settings.DashboardHiddenWidgets = hidden is null ? null : [hidden];
        AppBootstrapper.Modules.DashboardContributions.Add(new(typeof(BrokenWidgetViewModel), 0, 100));
        await TestSession.SignIn(user, password);

        // Going home builds the dashboard from the settings and contributions set above.
        await TestSession.Shell.GoHomeCommand.Execute();

        Assert.Equal(shown, Shown(Assert.IsType<DashboardViewModel>(TestSession.Shell.CurrentPage)));
    }

    [AvaloniaFact]
    public async Task CustomizePanelAppliesOrderAndVisibilityThatOutlastARestart()
    {
        TestSession.Start();
        // Grants the Devices widget permission alone, without any sign-in.
        ApplicationLocalDataProvider.Permissions = [DevicesWidgetViewModel.Permission];
        var dashboard = new DashboardViewModel(new Screen());
        var settings = AppSettingsManager.Instance.Settings;

        await dashboard.ToggleCustomizeCommand.Execute();
        var panel = Assert.IsType<CustomizeDashboardViewModel>(SlidingContentService.Instance.SlidingContent);
        // The panel starts with Count first. Moving the first item up and the last item down
        // changes nothing, as the next assert shows.
        var (count, devices) = (panel.WidgetPreferences[0], panel.WidgetPreferences[1]);
        await panel.MoveUpCommand.Execute(count);
        await panel.MoveDownCommand.Execute(devices);
        Assert.Equal([count, devices], panel.WidgetPreferences);

        // Moving Count below Devices and hiding it only take effect with Apply, which also closes
        // the panel.
        await panel.MoveDownCommand.Execute(count);
        count.IsVisible = false;
        await panel.ApplyCommand.Execute();
        Assert.Null(SlidingContentService.Instance.SlidingContent);
        // The order is saved as a map from name to position: Devices 0, Count 1.
        Assert.Equal(new Dictionary<string, int> { [Devices] = 0, [Count] = 1 }, settings.DashboardWidgetOrder);
        Assert.Equal([Count], settings.DashboardHiddenWidgets!);
        Assert.Equal([Devices], Shown(dashboard));

        // Reopening the panel, changing visibility and then closing without Apply leaves the
        // dashboard as it was applied.
        await dashboard.ToggleCustomizeCommand.Execute();
        panel = Assert.IsType<CustomizeDashboardViewModel>(SlidingContentService.Instance.SlidingContent);
        count.IsVisible = true;
        await panel.CloseCommand.Execute();
        Assert.Null(SlidingContentService.Instance.SlidingContent);
        Assert.Equal([Devices], Shown(dashboard));

        // Reloading the settings file and building a new dashboard acts as a restart: the applied
        // order and the hidden widget both come back.
        AppSettingsManager.UsePath(AppSettingsManager.Instance.FilePath);
        var restarted = new DashboardViewModel(new Screen());
        Assert.Equal([Devices, Count], restarted.WidgetPreferences.Select(p => p.TypeName));
        Assert.Equal([Devices], Shown(restarted));
    }

    [AvaloniaFact]
    public void AWidgetWithoutASavedPlaceTakesItsOwnOrderAmongTheSavedPlaces()
    {
        TestSession.Start();
        // The spare widget's own order is 1 and it has no saved place, so between Devices at 0 and
        // Count at 2 it lands in the middle.
        AppBootstrapper.Modules.DashboardContributions.Add(new(typeof(SpareWidgetViewModel), 1, 100));
        AppSettingsManager.Instance.Settings.DashboardWidgetOrder = new() { [Devices] = 0, [Count] = 2 };

        var dashboard = new DashboardViewModel(new Screen());

        Assert.Equal([Devices, nameof(SpareWidgetViewModel), Count], dashboard.WidgetPreferences.Select(p => p.TypeName));
    }

    [AvaloniaFact]
    public async Task EquipmentsPageListsTheCompanysEquipmentAndKeepsTheOpenedOneInRecents()
    {
        TestSession.Start();
        await TestSession.SignIn("admin", "Admin#2026");
        var shell = TestSession.Shell;

        await shell.NavigateToPageAsync(typeof(EquipmentsViewModel));
        var page = Assert.IsType<EquipmentsViewModel>(shell.CurrentPage);
        Assert.True(await TestSession.Until(() => page.IsLoaded));
        // The admin's company has five equipment items, listed with ids 1 to 5 in that order.
        Assert.Equal([1L, 2, 3, 4, 5], page.Items.Select(e => e.Id));

        // Selecting the third item, id 3, records it as the only recent item, with its name, id
        // and the page that opens it.
        page.SelectedEquipment = page.Items[2];
        var recent = Assert.Single(shell.RecentItems);
        Assert.Equal(("Barcode Scanner BS-9", 3L, typeof(EquipmentsViewModel)), (recent.Name, recent.EntityId, recent.PageType));
    }

    [AvaloniaFact]
    public async Task SearchFindsPagesAndEquipmentFiltersByCategoryAndOpensTheChosenResult()
    {
        TestSession.Start();
        await TestSession.SignIn("admin", "Admin#2026");
        var shell = TestSession.Shell;
        var search = shell.SearchVm;

        // Page titles are searched as well as equipment names.
        await Find(search, "home");
        Assert.Equal(["Pages:Home Page"], Results(search));

        await Find(search, "e");
        Assert.Equal(["Pages:Home Page", "Pages:Equipments Page", "Equipments:Label Printer LP-4",
            "Equipments:Barcode Scanner BS-9", "Equipments:Service Van SV-1", "Equipments:Drill Press DP-3"], Results(search));
        // Categories count the hits of each kind: for "e", 2 pages and 4 equipment items.
        Assert.Equal(["Pages:2", "Equipments:4"], search.Categories.Select(c => $"{c.Key}:{c.Count}"));

        // Filtering narrows the shown results and marks that category as selected without a new
        // search.
        await search.FilterByModuleCommand.Execute("Pages");
        Assert.Equal(["Pages:Home Page", "Pages:Equipments Page"], Results(search));
        Assert.True(search.IsShowingFromFilter);
        Assert.Equal(["Pages"], search.Categories.Where(c => c.IsSelected).Select(c => c.Key));

        // A new search term drops the filter and shows every category again.
        await Find(search, "scanner");
        Assert.True(search.AllFilterSelected);
        Assert.Null(search.SelectedFilter);
        Assert.Equal(["Equipments:Barcode Scanner BS-9"], Results(search));
        Assert.True(search.IsSearchHasValue);

        // Opening an equipment result goes to the equipment page with that item selected and puts
        // it first in recents.
        await search.SearchResultClickedCommand.Execute(search.FilteredSearchResults[0]);
        var page = Assert.IsType<EquipmentsViewModel>(shell.CurrentPage);
        Assert.True(await TestSession.Until(() => page.IsLoaded));
        Assert.Equal(3L, page.SelectedEquipment?.Id);
        Assert.Equal(3L, shell.RecentItems[0].EntityId);

        await Find(search, "home");
        // A page result opens its page, and Home Page is the dashboard.
        await search.SearchResultClickedCommand.Execute(search.FilteredSearchResults[0]);
        Assert.IsType<DashboardViewModel>(shell.CurrentPage);

        await Find(search, "e");
        // Clearing the text empties the results and categories; Until waits because the clear goes
        // through the same throttled search.
        search.SearchText = "";
        Assert.True(await TestSession.Until(() => search.TotalSearchResults.Count == 0));
        Assert.Empty(search.FilteredSearchResults);
        Assert.Empty(search.Categories);
        Assert.False(search.IsSearchHasValue);
    }

    /// <summary>
    /// A null module, "All" and an unknown name each clear the earlier Equipments filter and show
    /// every result.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(null)]
    [InlineData("All")]
    [InlineData("Nowhere")]
    public async Task FilterWithoutAKnownCategoryShowsAllResults(string? module)
    {
        TestSession.Start();
        await TestSession.SignIn("admin", "Admin#2026");
        var search = TestSession.Shell.SearchVm;
        await Find(search, "e");
        await search.FilterByModuleCommand.Execute("Equipments");

        await search.FilterByModuleCommand.Execute(module);

        Assert.True(search.AllFilterSelected);
        Assert.False(search.IsShowingFromFilter);
        Assert.Null(search.SelectedFilter);
        Assert.DoesNotContain(search.Categories, c => c.IsSelected);
        Assert.Equal(search.TotalSearchResults, search.FilteredSearchResults);
    }
}
