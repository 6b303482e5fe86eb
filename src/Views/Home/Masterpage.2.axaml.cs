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
using CytaVex.Apps.Sdk.Contracts;
using System.Reactive.Concurrency;
using CytaVex.Apps.Sdk;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.MVVM.Base;
using CytaVex.Apps.Base;

namespace CytaVex.Apps.Views.Home
{
    public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
    {
        public MasterPage()
        {
            InitializeComponent();
#if DEBUG
            this.AttachDevTools();
#endif

            this.WhenActivated(disposables =>
            {
                if (this.DataContext is MasterPageViewModel vm)
                {
                    vm.PreferredUiLanguage = "de-LU";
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

        private void FocusNameRename_AttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            if (this.DataContext is MasterPageViewModel vm)
            {
                // Define zone limit (e.g 85% of the vindow width and min len size)
                double maxTabWidth = Math.Max(Bounds.Width * 0.85, 200);

                var allItems = CarouselNavBar.ItemsSource?.Cast<object>().ToList();

                if (WorkspaceTabContainer.SelectedItem is GroupViewModel vmg)
                {
                    double currentLoad = 0;
                    var displayed = new List<GroupViewModel>();

                    foreach (var item in allItems)
                    {
                        if (item is not EntityIndexerViewModel g) continue;

                        if (currentLoad + g.PreferredWidth < maxTabWidth && g.WorkspaceRowIndex == vm.VisibleRows)
                        {
                            displayed.Add(g._this);
                            currentLoad += g.PreferredWidth;
                        }
                        else
                        {
                            break; // more items than the allowed zone
                        }
                    }

                    if (!displayed.Any(_this => _this.ReferenceId == vmg.ReferenceId))
                    {
                        var item = vm.Groups.First(_this => _this.ReferenceId == vmg.ReferenceId);
                        vm.SelectedWorkspace = item;

                        WorkspaceTabContainer.SelectedItem = item;
                        vm.FavoriteViewModels.MoveToFront(item);
                    }
                }
            }
        }

        protected UpdatePreferencesPageViewModel Model { get; } = new()
        {
            MandatoryDisplayList =
            {

            },
            AdditionalDisplayList =
            {

            },
            MandatoryTabs =
            {
                new ExposeSearchMenuTab(),
                new SecurityMenuTab(),
                new CustomerMenuTab()
            },
            AdditionalTabs =
            {

            },
            TileExposeMenuElements =
            {
                new TileExposeMenuElement(DdbKey.MenuElements.HEADER_EXPOSEE_NAVBAR, null, null),
                new TileExposeMenuElement(DdbKey.MenuElements.CONTROLLING_AREAS, null, null),
                new TileExposeMenuElement(DdbKey.MenuElements.EXPOSEE_ACTIONS, null, null),
                new TileExposeMenuElement(DdbKey.MenuElements.MARKETPLACE_SETTINGS, null, null),
                new TileExposeMenuElement(DdbKey.MenuElements.OPERATING_COSTS, null, null),
                new TileExposeMenuElement(DdbKey.MenuElements.WORKFLOW_STATUS),
            },
            MenuToolbarExposeMenuElements =
            {
                new MenuToolbarExposeMenuElement(DdbKey.MenuElements.HEADER_SEARCH_INPUT, null, null)
            },
            ActionToolbarExposeMenuElements =
            {
                new ActionToolbarExposeMenuElement(DdbKey.MenuElements.START_SEARCH, null, null),
                new ActionToolbarExposeMenuElement(DdbKey.MenuElements.CANCEL, null, null),
                new ActionToolbarExposeMenuElement(DdbKey.MenuElements.SAVE, null, null, false, false, false),
                new ActionToolbarExposeMenuElement(DdbKey.MenuElements.DELETE, null, null, false, false, false),
            },
            TileCustomerMenuElements =
            {
                new TileCustomerMenuElement(DdbKey.MenuElements.CONTROLLING_AREAS_CUSTOMER, null, null),
                new TileCustomerMenuElement(DdbKey.MenuElements.CUSTOMER_ACTIONS, null, null)
            },
            MenuToolbarCustomerMenuElements =
            {
                new MenuToolbarCustomerMenuElement(DdbKey.MenuElements.HEADER_SEARCH_INPUT_CUSTOMER, null, null),
            },
            ActionToolbarCustomerMenuElements =
            {
                new ActionToolbarCustomerMenuElement(DdbKey.MenuElements.START_SEARCH, null, null),
                new ActionToolbarCustomerMenuElement(DdbKey.MenuElements.CANCEL, null, null),
                new ActionToolbarCustomerMenuElement(DdbKey.MenuElements.SAVE, null, null, false, false, false),
                new ActionToolbarCustomerMenuElement(DdbKey.MenuElements.DELETE, null, null, false, false, false),
            },
            TileSecurityMenuElements =
            {
                new TileSecurityMenuElement(DdbKey.MenuElements.CONTROLLING_AREAS_SECURITY, null, null)
            },
            MenuToolbarSecurityMenuElements =
            {
                
            },
            ActionToolbarSecurityMenuElements =
            {
                new ActionToolbarSecurityMenuElement(DdbKey.MenuElements.CANCEL, null, null),
                new ActionToolbarSecurityMenuElement(DdbKey.MenuElements.SAVE, null, null),
            }
        };

        private void UpdateNotesListView(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            
        }
    }
}
