using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace CytaVex.Apps;

/// <summary>
/// Finds a view model's view by name: CytaVex.Apps.ViewModels.X.FooViewModel shows
/// CytaVex.Apps.Views.X.Foo, or else CytaVex.Apps.Views.X.FooView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    private static Type? ViewType(object? viewModel)
    {
        var name = viewModel?.GetType().FullName;
        if (name is null || !name.EndsWith("ViewModel")) return null;
        name = name.Replace(".ViewModels.", ".Views.")[..^"ViewModel".Length];
        return Type.GetType(name) ?? Type.GetType(name + "View");
    }

    public static Control? Locate(object? viewModel)
    {
        if (ViewType(viewModel) is not { } type) return null;
        var view = (Control)Activator.CreateInstance(type)!;
        view.DataContext = viewModel;
        return view;
    }

    public Control? Build(object? param) => Locate(param);

    public bool Match(object? data) => ViewType(data) != null;
}
