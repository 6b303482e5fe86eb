/*
 * Builds in code the item templates, items panel and avatar shown by the window's named XAML
 * controls, all attached once by InitializeParts. Sidebar rows are buttons from
 * BuildSidebarEntityButton whose commands are looked up on the window's DataContext through
 * CreateWindowCommandBinding, while each row's own DataContext supplies the bound text, icon and
 * command parameter. Localized headers and tooltips go through SetLocalized, which takes either a
 * live binding or a plain value. The sliding panel host follows SlidingContentService.Instance and
 * turns its content into a view with one shared converter.
 */
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using CytaVex.Apps.Converters;
using CytaVex.Apps.MVVM.Extensions;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.Services;
using CytaVex.Apps.ViewModels.Home;
using ReactiveUI;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace CytaVex.Apps.Views.Home
{
    public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
    {
        /// <summary>
        /// One converter instance, kept in a field, is reused for every update of the sliding
        /// content binding.
        /// </summary>
        private readonly ViewLocatorConverter _viewLocatorConverter = new ViewLocatorConverter();

        /// <summary>Joins the code-built templates and parts to the named places of the XAML.</summary>
        private void InitializeParts()
        {
            // The item argument is discarded; only the template's name scope is handed to
            // BuildMenuEntry.
            MenuList.ItemTemplate = new FuncDataTemplate<MenuEntry>((_, scope) => BuildMenuEntry(scope));
            // a tap on a page row selects it, which navigates there
            MenuList.AddHandler(TappedEvent, (_, e) =>
            {
                // The tapped element's DataContext is tested, so a tap on any child inside a row
                // counts, while rows whose IsCategoryHeader is true fail the pattern and are
                // ignored.
                if ((e.Source as Control)?.DataContext is MenuEntry { IsCategoryHeader: false } entry)
                    ViewModel!.SelectedMenuEntry = entry;
            });
            RecentList.ItemTemplate = CreateSidebarEntityTemplate();
            PageHost.ContentTemplate = CreateLazyContentTemplate();
            // Both template arguments are discarded; each notification row is built from the
            // application's service provider alone.
            NotificationList.ItemTemplate = new FuncDataTemplate<NotificationItem>(
                (_, _) => BuildNotificationItem(ApplicationServiceProvider.Services));
            CategoryChips.ItemsPanel = new FuncTemplate<Panel?>(BuildHorizontalPanel);
            AvatarHost.Content = BuildAvatar();
            // The view shown tracks SlidingContent on the shared service instance and passes
            // through the converter on each change.
            SlidingContentHost.Bind(ContentProperty, new Binding(nameof(SlidingContentService.SlidingContent))
            {
                Source = SlidingContentService.Instance,
                Converter = _viewLocatorConverter
            });
        }

        private FuncDataTemplate<SidebarEntityItem> CreateSidebarEntityTemplate()
        {
            // A fresh button is built for each realized row; its bindings read from that row's
            // SidebarEntityItem.
            return new FuncDataTemplate<SidebarEntityItem>((_, _) => BuildSidebarEntityButton());
        }

        private Control BuildSidebarEntityButton()
        {
            var button = new Button();
            button.Classes.Add("SidebarEntity");
            // The command comes from the window's view model, and the empty Binding passes the row
            // item itself as parameter, so one command serves every row.
            button.Bind(Button.CommandProperty, CreateWindowCommandBinding("OpenSidebarEntityCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(ToolTip.TipProperty, new Binding("Name"));
            ToolTip.SetPlacement(button, PlacementMode.Center);
            ToolTip.SetShowDelay(button, 700);

            // The context menu repeats the star button's pin command and adds removal from
            // recents; both receive the row item.
            var pinItem = new MenuItem();
            SetLocalized(pinItem, MenuItem.HeaderProperty, "Pin");
            pinItem.Bind(MenuItem.CommandProperty, CreateWindowCommandBinding("PinSidebarEntityCommand"));
            pinItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var removeItem = new MenuItem();
            SetLocalized(removeItem, MenuItem.HeaderProperty, "RemoveFromRecents");
            removeItem.Bind(MenuItem.CommandProperty, CreateWindowCommandBinding("RemoveRecentCommand"));
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());

            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(pinItem);
            contextMenu.Items.Add(removeItem);
            button.ContextMenu = contextMenu;

            // Three columns: the icon at its own width, the name filling the rest, and the pin
            // button at the end.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var iconPath = new ShapePath { Stretch = Stretch.Uniform };
            // The icon geometry is derived from EntityType by a resource converter; if that
            // resource is absent or not a converter, the cast yields null and no conversion is
            // applied.
            iconPath.Bind(ShapePath.DataProperty, new Binding("EntityType")
            {
                Converter = this.FindResource("EntityTypeToIcon") as IValueConverter
            });
            // GetResourceObservable makes the fill follow later changes of the brush resource, not
            // just its value at build time.
            iconPath.Bind(Shape.FillProperty, iconPath.GetResourceObservable("SidebarForegroundBrush"));

            var iconBox = new Viewbox
            {
                Width = 14d,
                VerticalAlignment = VerticalAlignment.Center,
                Child = iconPath
            };
            Grid.SetColumn(iconBox, 0);
            grid.Children.Add(iconBox);

            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Classes.Add("Body");
            // The margin is applied only when the resource exists and is a Thickness; otherwise
            // the TextBlock keeps its default.
            if (this.FindResource("GapDefaultLeft") is Thickness margin)
            {
                nameText.Margin = margin;
            }
            grid.Children.Add(nameText);

            // The star geometry is read once here, unlike the fills, which keep tracking their
            // resource.
            var starPath = new ShapePath
            {
                Data = this.FindResource("StarIcon") as Geometry,
                Stretch = Stretch.Uniform
            };
            starPath.Bind(Shape.FillProperty, starPath.GetResourceObservable("SidebarForegroundBrush"));

            var pinButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Content = new Viewbox { Width = 12d, Child = starPath }
            };
            Grid.SetColumn(pinButton, 2);
            pinButton.Classes.Add("PinAction");
            pinButton.Bind(Button.CommandProperty, CreateWindowCommandBinding("PinSidebarEntityCommand"));
            pinButton.Bind(Button.CommandParameterProperty, new Binding());
            SetLocalized(pinButton, ToolTip.TipProperty, "Pin");
            grid.Children.Add(pinButton);

            button.Content = grid;
            return button;
        }

        private static Binding CreateWindowCommandBinding(string commandName)
        {
            // The path is resolved against the nearest Window in the logical tree; for
            // "PinSidebarEntityCommand" it reads DataContext.PinSidebarEntityCommand on that
            // window.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                    Tree = TreeType.Logical
                }
            };
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // The extension is given no service provider; its result is bound when it is a binding
            // and set directly otherwise.
            var value = new LanguageLocalizeExtension(key).ProvideValue(null!);
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
