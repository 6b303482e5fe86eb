using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;
using CytaVex.Apps.Startup;
using CytaVex.Modularity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace CytaVex.Apps.ViewModels.Home;

/// <summary>
/// A dashboard widget: a resolved view model plus the height the dashboard shell reserves for
/// its card.
/// </summary>
public sealed record DashboardWidget(object ViewModel, double MinHeight);

/// <summary>
/// A single widget in the customize panel — its registered type, its display name, and whether
/// it is currently shown on the dashboard.
/// </summary>
public sealed class WidgetPreference : ReactiveObject
{
    /// <summary>Stable key for persistence: the widget view-model type's simple name.</summary>
    public required string TypeName { get; init; }

    public required string DisplayName { get; init; }

    [Reactive] public bool IsVisible { get; set; } = true;
}

public class DashboardViewModel : ViewModelBase, IRoutableViewModel, ILazyLoaderViewModel
{
    private readonly IScreen _screen;

    private readonly List<DashboardContribution> _contributions;

    public DashboardViewModel(IScreen screen)
    {
        _screen = screen;
        HostScreen = screen;

        _contributions = [.. AppBootstrapper.Modules.DashboardContributions];

        ToggleCustomizeCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await SlidingContentService.Instance.OpenSlidingContentAsync<CustomizeDashboardViewModel>(
                new CustomizeDashboardViewModel(this));
        });
        MoveUpCommand = ReactiveCommand.Create<WidgetPreference>(p => Move(p, -1));
        MoveDownCommand = ReactiveCommand.Create<WidgetPreference>(p => Move(p, 1));
        ApplyCustomizeCommand = ReactiveCommand.CreateFromTask(ApplyCustomizeAsync);

        // Both collections must exist before BuildWidgets, which reads WidgetPreferences and fills
        // Widgets.
        Widgets = [];
        WidgetPreferences = [.. BuildPreferences()];
        BuildWidgets();

        IsLoaded = true;
    }

    /// <summary>The widgets the dashboard actually shows, in sort order. Rebuilt when the
    /// customize panel applies its changes.</summary>
    public ObservableCollection<DashboardWidget> Widgets { get; }

    /// <summary>All known widgets for the customize panel, in sort order, with visibility.</summary>
    public ObservableCollection<WidgetPreference> WidgetPreferences { get; }

    public ReactiveCommand<Unit, Unit> ToggleCustomizeCommand { get; }
    public ReactiveCommand<WidgetPreference, Unit> MoveUpCommand { get; }
    public ReactiveCommand<WidgetPreference, Unit> MoveDownCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyCustomizeCommand { get; }

    /// <summary>One preference per discovered widget, ordered by any saved sort order and
    /// flagged hidden when it is on the saved hide list.</summary>
    private List<WidgetPreference> BuildPreferences()
    {
        var settings = AppSettingsManager.Instance.Settings;
        // Missing settings act as empty: every widget takes its default Order and starts visible.
        var savedOrder = settings.DashboardWidgetOrder ?? new Dictionary<string, int>();
        var hidden = settings.DashboardHiddenWidgets ?? new List<string>();

        // Saved positions and each contribution's own Order share one sort key, so a widget with
        // no saved entry is placed by its Order among the saved indexes. OrderBy is stable, so
        // ties keep contribution order.
        return [.. _contributions
            .OrderBy(c => savedOrder.TryGetValue(Key(c), out var o) ? o : c.Order)
            .Select(c => new WidgetPreference
            {
                TypeName = Key(c),
                DisplayName = DisplayNameFor(c),
                IsVisible = !hidden.Contains(Key(c)),
            })];
    }

    private static string Key(DashboardContribution contribution) => contribution.WidgetViewModelType.Name;

    /// <summary>Strips the conventional "WidgetViewModel"/"ViewModel" suffix and localizes the
    /// remainder under a "Widget" prefix.</summary>
    private static string DisplayNameFor(DashboardContribution contribution)
    {
        // Replace removes every occurrence, not only a suffix. For example, "SalesWidgetViewModel"
        // becomes "Sales" and is looked up as "WidgetSales".
        var baseName = contribution.WidgetViewModelType.Name
            .Replace("WidgetViewModel", string.Empty)
            .Replace("ViewModel", string.Empty);
        return LanguageLocalizer.Instance["Widget" + baseName];
    }

    /// <summary>Instantiates every visible widget view model, in preference order, resolving its
    /// constructor args from the host screen and the app container — unless the widget reports
    /// <see cref="IConditionalWidget.IsAvailable"/> as false.</summary>
    private void BuildWidgets()
    {
        Widgets.Clear();
        // Keys must be unique. Two contributions whose types share a simple name make ToDictionary
        // throw here.
        var byKey = _contributions.ToDictionary(Key);
        foreach (var pref in WidgetPreferences)
        {
            if (!pref.IsVisible || !byKey.TryGetValue(pref.TypeName, out var contribution))
            {
                continue;
            }

            try
            {
                // Each rebuild creates fresh view model instances. A failure is logged and only
                // that widget is dropped, so one broken widget cannot blank the dashboard.
                var vm = ApplicationServiceProvider.CreateInstanceWithOptionalArguments(
                    contribution.WidgetViewModelType, _screen);
                // Availability is known only after construction, so an unavailable widget is still
                // created and then discarded.
                if (vm is IConditionalWidget conditional && !conditional.IsAvailable)
                {
                    continue;
                }

                Widgets.Add(new DashboardWidget(vm, contribution.MinHeight));
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Dashboard widget {Widget} could not be created", contribution.WidgetViewModelType.Name);
            }
        }
    }

    private void Move(WidgetPreference? preference, int delta)
    {
        if (preference is null)
        {
            return;
        }

        var index = WidgetPreferences.IndexOf(preference);
        var target = index + delta;
        // Index is -1 for an item not in the list. Moving the first item up or the last item down
        // falls outside the bounds and does nothing.
        if (index < 0 || target < 0 || target >= WidgetPreferences.Count)
        {
            return;
        }

        WidgetPreferences.Move(index, target);
    }

    private async Task ApplyCustomizeAsync()
    {
        var settings = AppSettingsManager.Instance.Settings;
        // Stores positions 0..n-1 of the whole list, hidden widgets included, so they keep their
        // place when shown again.
        settings.DashboardWidgetOrder = WidgetPreferences
            .Select((p, index) => (p.TypeName, index))
            .ToDictionary(x => x.TypeName, x => x.index);
        settings.DashboardHiddenWidgets = [.. WidgetPreferences.Where(p => !p.IsVisible).Select(p => p.TypeName)];
        // The save runs before the rebuild; if it throws, the dashboard is not rebuilt.
        await AppSettingsManager.Instance.SaveSettings();

        BuildWidgets();
    }

    public IScreen HostScreen { get; }

    public string? UrlPathSegment => Guid.NewGuid().ToString()[..5];

    public bool IsLoaded { get; set; }

    public Task InitializeAsync() => Task.CompletedTask;

    public event EventHandler<bool> LoadedEvent
    { add { } remove { } }
}
