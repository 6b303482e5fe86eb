using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive;
using System.Reactive.Linq;
using System.Linq.Expressions;
using Avalonia.LogicalTree;

using Platform.Common.Services;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Apps.ViewModels;
using CytaVex.Apps.MVVM.Extensions;
using System.Reactive.Concurrency;
using CytaVex.Apps.MVVM.ViewModels;

namespace CytaVex.Apps.Views.Home
{
    public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
    {
        private void InitializeShell()
        {
#if DEBUG
            this.AttachDevTools();
#endif

            this.WhenActivated(disposables =>
            {
                if (this.DataContext is MasterPageViewModel vm)
                {
                    vm.PreferredUiLanguage ??= "de-LU";
                    vm.InitializeAsync();

                    if (vm.PreferredUiLanguage == "sys" || string.IsNullOrEmpty(vm.PreferredUiLanguage))
                        LanguageManager.Current.SetCultureInfo(CultureInfo.CurrentUICulture.Name);
                    else
                        LanguageManager.Current.SetCultureInfo(vm.PreferredUiLanguage);
                    LanguageManager.Current.Preload(vm.PreferredUiLanguage);
                }
            });

            this.WhenActivated(d =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    this.FindControl<Button>("PART_TabOverflowButton")?.ContextMenu?.Open();
                }, DispatcherPriority.Background);
            });
        }

        private void UpdateNotesListView(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            
        }
    }
}
