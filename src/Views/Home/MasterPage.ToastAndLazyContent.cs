/*
 * Adds a toast manager and a lazy-content data template to the MasterPage window; the template
 * wraps each item in a LazyLoadingPanel padded from a window resource.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using CytaVex.Apps.MVVM.Controls;
using CytaVex.Apps.ViewModels.Home;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using SukiUI.Toasts;

namespace CytaVex.Apps.Views.Home;

public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
{
    #region Binding Properties

    /// <summary>
    /// Fody weaves change notification into this property, so bindings see it when the manager
    /// instance is replaced.
    /// </summary>
    [Reactive] public ToastManager MainToast { get; set; } = new();

    #endregion

    #region Templates

    private FuncDataTemplate<object> CreateLazyContentTemplate() =>
        new((_, _) =>
        {
            var panel = new LazyLoadingPanel();
            // Padding is applied only when the window finds the resource; otherwise the panel
            // keeps its default padding.
            if (this.TryFindResource("PaddingComponent", out var padding))
                panel.SetValue(TemplatedControl.PaddingProperty, padding);
            // A path-less Binding targets the DataContext itself, so the panel's content is the
            // templated item.
            panel.Bind(ContentControl.ContentProperty, new Binding());
            return panel;
        });

    #endregion
}
