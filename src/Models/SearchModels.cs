using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;

namespace CytaVex.Apps.Models;

/// <summary>One search result: a page or a module's entry, and what clicking it does.</summary>
public class SearchItemModel
{
    public SearchItemModel(string pageName, string category, Func<SearchItemModel, Task> searchItemAction, string? pagePrefix = null)
    {
        PageName = pageName;
        Category = category;
        SearchItemAction = searchItemAction;
        PagePrefix = pagePrefix;
    }

    public string PageName { get; }
    public string Category { get; }
    public string? PagePrefix { get; }
    public Func<SearchItemModel, Task> SearchItemAction { get; }
    public Type? PageViewModelType { get; init; }
}

/// <summary>A category filter over the results, with its result count.</summary>
public class SearchCategoryChip : ReactiveObject
{
    private bool _isSelected;

    public SearchCategoryChip(string key, int count)
    {
        Key = key;
        Count = count;
    }

    public string Key { get; }
    public int Count { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    /// <summary>One chip per distinct category, in first-seen order, the selected one marked.</summary>
    public static IEnumerable<SearchCategoryChip> From(IEnumerable<string> categories, string? selected) =>
        categories.GroupBy(c => c).Select(g => new SearchCategoryChip(g.Key, g.Count()) { IsSelected = g.Key == selected });
}
