using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CytaVex.Modularity;

/// <summary>A menu page a module adds: its text key, category key, page view model and icon path.</summary>
public sealed record MenuContribution(string Text, string Category, Type PageViewModelType, string Icon)
{
    public bool HasRedHoverBackground { get; init; }
}

/// <summary>A dashboard widget a module adds: its view model, default order and card height.</summary>
public sealed record DashboardContribution(Type WidgetViewModelType, int Order, double MinHeight);

/// <summary>A widget that decides after construction whether it can be shown.</summary>
public interface IConditionalWidget
{
    bool IsAvailable { get; }
}

/// <summary>Lets a search entry navigate; Host is the shell's view model.</summary>
public interface ISearchNavigation
{
    object Host { get; }

    Task NavigateToPageAsync(Type pageViewModelType);
}

public sealed record SearchEntry(string Text, string Category, Func<ISearchNavigation, Task> Navigate, string? Prefix = null)
{
    public Task NavigateAsync(ISearchNavigation navigation) => Navigate(navigation);
}

/// <summary>A module's search: entries offered for every term, and results for one term.</summary>
public interface ISearchProvider
{
    IEnumerable<SearchEntry> GetStaticEntries();

    Task<IReadOnlyList<SearchEntry>> SearchAsync(string term);
}

/// <summary>The contributions of the program's modules.</summary>
public sealed class ModuleCatalog
{
    public List<MenuContribution> MenuContributions { get; } = [];

    public List<DashboardContribution> DashboardContributions { get; } = [];
}
