using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.ViewModels;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;

namespace CytaVex.Apps.ViewModels.Home;

/// <summary>
/// Sliding panel for customizing which dashboard widgets are shown and in what order.
/// </summary>
public sealed class CustomizeDashboardViewModel : ViewModelBase
{
    private readonly DashboardViewModel _dashboard;

    public CustomizeDashboardViewModel(DashboardViewModel dashboard)
    {
        _dashboard = dashboard;

        ApplyCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Applies (saves and rebuilds) before closing. If applying throws, the panel stays
            // open.
            await _dashboard.ApplyCustomizeCommand.Execute();
            SlidingContentService.Instance.CloseSlidingContent(this);
        });
        // Closing does not apply, but moves and toggles have already changed the shared preference
        // list. They are neither saved nor shown on the dashboard until the next apply.
        CloseCommand = ReactiveCommand.Create(() => SlidingContentService.Instance.CloseSlidingContent<CustomizeDashboardViewModel>(null));
    }

    /// <summary>The same observable collection as the dashboard's — both share one
    /// source of truth; the dashboard rebuilds its widgets when the changes are applied.</summary>
    public ObservableCollection<WidgetPreference> WidgetPreferences => _dashboard.WidgetPreferences;

    /// <summary>
    /// Shared commands, so moves act directly on the dashboard's collection.
    /// </summary>
    public ReactiveCommand<WidgetPreference, Unit> MoveUpCommand => _dashboard.MoveUpCommand;

    public ReactiveCommand<WidgetPreference, Unit> MoveDownCommand => _dashboard.MoveDownCommand;

    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
}
