/*
 * Builds, in code, the controls for one entry of the window's navigation list, together with the
 * small helpers they share. BuildMenuEntry overlays a category header, a selectable menu row and a
 * rail badge in one Panel. The header and the row bind visibility to IsCategoryHeader and its
 * negation, so only one of them shows for a given item. Every data binding resolves against the
 * entry's DataContext, except commands, which WindowCommand routes to the DataContext of the
 * nearest Window. Sizes and spacing are read once from window resources when the entry is built,
 * while brushes use dynamic resources so they follow later resource changes.
 */
#nullable enable

using System;
using System.Reactive;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using CytaVex.Apps.MVVM.Extensions;
using CytaVex.Apps.ViewModels.Home;
using ReactiveUI;
using Splat;

namespace CytaVex.Apps.Views.Home;

public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
{
    /// <summary>
    /// Builds one entry of the navigation list: a category header, a selectable menu row
    /// and the counter badge shown on the collapsed rail.
    /// </summary>
    private Control BuildMenuEntry(INameScope nameScope)
    {
        // The Panel stacks its children on top of each other; the rail badge is added last, so
        // when shown it draws over the header or row.
        var entry = new Panel();
        entry.Children.Add(BuildCategoryHeader());
        entry.Children.Add(BuildMenuRow(nameScope));
        entry.Children.Add(BuildRailBadge());
        return entry;
    }

    private Button BuildCategoryHeader()
    {
        var header = new Button
        {
            CornerRadius = GetStaticResource<CornerRadius>("CornerRadiusControl"),
            Height = 24,
            Margin = new Thickness(4, 8, 4, 0),
            Padding = GetStaticResource<Thickness>("GapDefaultX"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent
        };
        header.Classes.Add("CategoryHeader");
        header.Bind(Visual.IsVisibleProperty, new Binding("IsCategoryHeader"));
        // The command comes from the window's DataContext, and the empty Binding on the next line
        // passes the entry's own DataContext item as the parameter.
        header.Bind(Button.CommandProperty, WindowCommand("ToggleCategoryCommand"));
        header.Bind(Button.CommandParameterProperty, new Binding());

        var label = new TextBlock
        {
            LetterSpacing = 0.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The localized text is upper-cased through the LocalizeUpper converter resource; if that
        // key is missing, GetStaticResource yields null and the text binds without conversion.
        label.Bind(TextBlock.TextProperty, new Binding("Text")
        {
            Converter = GetStaticResource<IValueConverter>("LocalizeUpper")
        });
        label.Classes.Add("Micro");

        var chevronPath = new Path
        {
            Data = GetStaticResource<Geometry>("PointBottomIcon"),
            Stretch = Stretch.Uniform
        };
        chevronPath.Bind(Shape.FillProperty, new DynamicResourceExtension("SidebarForegroundBrush"));

        var chevron = new Viewbox
        {
            Width = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Child = chevronPath
        };
        chevron.Classes.Add("CategoryChevron");
        chevron.Classes.Add("Chevron");
        // The chevron gets the Folded class whenever the item is not expanded.
        chevron.BindClass("Folded", new Binding("!IsExpanded"), null!);

        header.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = GetStaticResource<double>("GapTight"),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { label, chevron }
        };

        return header;
    }

    private Border BuildMenuRow(INameScope nameScope)
    {
        var row = new Border
        {
            CornerRadius = GetStaticResource<CornerRadius>("CornerRadiusControl"),
            Margin = GetStaticResource<Thickness>("GapTightAll"),
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = GetStaticResource<Thickness>("BorderEmphasis"),
            BorderBrush = Brushes.Transparent,
            Height = 32
        };
        // This is the exact negation of the header's visibility binding, so an item renders either
        // as a header or as a row.
        row.Bind(Visual.IsVisibleProperty, new Binding("!IsCategoryHeader"));
        row.Classes.Add("MenuRow");
        // NotSelected and Selected are kept mutually exclusive by opposite bindings; the row
        // styles below all select on one of them.
        row.BindClass("NotSelected", new Binding("!IsSelected"), null!);
        row.BindClass("Selected", new Binding("IsSelected"), null!);
        row.BindClass("HasRedHoverBackground", new Binding("HasRedHoverBackground"), null!);
        ToolTip.SetPlacement(row, PlacementMode.Right);
        ToolTip.SetShowDelay(row, 700);
        Grid.SetColumn(row, 1);

        var tipText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The tooltip repeats the row's localized title, and a shortcut hint is added beside it
        // when one exists.
        ApplyLocalized(tipText, TextBlock.TextProperty, new LanguageLocalizeExtension(new Binding("Text")));

        var shortcutText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        shortcutText.Bind(TextBlock.TextProperty, new Binding("ShortcutHint"));
        // The hint hides itself when ShortcutHint is null or empty, so rows without a shortcut
        // show only the title in their tooltip.
        shortcutText.Bind(Visual.IsVisibleProperty, new Binding("ShortcutHint")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        shortcutText.Classes.Add("Micro");

        ToolTip.SetTip(row, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = GetStaticResource<double>("GapDefault"),
            Children = { tipText, shortcutText }
        });

        // Background changes caused by the styles below, such as hover or selection, fade over 120
        // ms instead of switching at once.
        row.Transitions = new Transitions
        {
            new BrushTransition
            {
                Property = Border.BackgroundProperty,
                Duration = TimeSpan.FromMilliseconds(120)
            }
        };

        // Styles in the row's own collection match the row itself and its descendants; among them,
        // later entries win over earlier ones for the same property.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class("Selected"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AppSidebarActiveBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BlueBrush"))
            }
        });
        row.Styles.Add(new Style(x => x.OfType<Border>().Class("NotSelected"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
        });
        // Hover tinting is limited to unselected rows, so a selected row keeps its active
        // background under the pointer.
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("NotSelected").Class(":pointerover"),
            Border.BackgroundProperty, "SidebarHoverBrush"));
        // Because this red hover style comes after both the Selected and the NotSelected styles,
        // it overrides their backgrounds while the pointer is over a row with
        // HasRedHoverBackground.
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("HasRedHoverBackground").Class(":pointerover"),
            Border.BackgroundProperty, "RedBrush3"));
        // This also reaches the badge's TextBlock, but the badge's own style sets its foreground
        // from a scope closer to that text, so only the semibold weight carries over.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class("Selected").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SidebarForegroundActiveBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("NotSelected").Descendant().OfType<TextBlock>(),
            TextBlock.ForegroundProperty, "SidebarForegroundBrush"));
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("NotSelected").Class(":pointerover").Descendant().OfType<TextBlock>(),
            TextBlock.ForegroundProperty, "SidebarForegroundActiveBrush"));
        // Icon fills follow the same selected, unselected and hover scheme as the text styles
        // above.
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("Selected").Descendant().OfType<Path>(),
            Shape.FillProperty, "BlueBrush"));
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("NotSelected").Descendant().OfType<Path>(),
            Shape.FillProperty, "SidebarForegroundBrush"));
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("NotSelected").Class(":pointerover").Descendant().OfType<Path>(),
            Shape.FillProperty, "SidebarForegroundActiveBrush"));
        // Placed after the NotSelected hover styles, these two give red-hover rows the default
        // foreground for icon and text.
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("HasRedHoverBackground").Class(":pointerover").Descendant().OfType<Path>(),
            Shape.FillProperty, "DefaultForegroundBrush"));
        row.Styles.Add(DynamicStyle(
            x => x.OfType<Border>().Class("HasRedHoverBackground").Class(":pointerover").Descendant().OfType<TextBlock>(),
            TextBlock.ForegroundProperty, "DefaultForegroundBrush"));

        // The context menu offers a single pin action, which sends the entry's item to the
        // window's PinPageCommand.
        var pinItem = new MenuItem();
        ApplyLocalized(pinItem, MenuItem.HeaderProperty, new LanguageLocalizeExtension("PinPage"));
        pinItem.Bind(MenuItem.CommandProperty, WindowCommand("PinPageCommand"));
        pinItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(pinItem);
        row.ContextMenu = contextMenu;

        // A 3 by 18 accent bar sits at the row's left edge and gets the IsShown class only while
        // the item is selected.
        var accent = new Border
        {
            Width = 3,
            Height = 18,
            CornerRadius = GetStaticResource<CornerRadius>("CornerRadiusControl"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        accent.Classes.Add("RowAccent");
        accent.BindClass("IsShown", new Binding("IsSelected"), null!);
        accent.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BlueBrush"));

        var content = new Grid
        {
            Name = "MenuItemContent",
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = GetStaticResource<Thickness>("GapDefaultX"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The name goes into the caller's scope so the grid can be found as MenuItemContent;
        // Avalonia's NameScope rejects a second, different element under the same name, so each
        // entry needs its own scope.
        nameScope.Register("MenuItemContent", content);

        var iconPath = new Path { Stretch = Stretch.Uniform };
        iconPath.BindClass("NotSelected", new Binding("!IsSelected"), null!);
        iconPath.BindClass("Selected", new Binding("IsSelected"), null!);
        iconPath.Bind(Path.DataProperty, new Binding("Icon"));

        var icon = new Viewbox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 16,
            Child = iconPath
        };
        Grid.SetColumn(icon, 0);
        content.Children.Add(icon);

        var title = new TextBlock
        {
            Margin = GetStaticResource<Thickness>("GapComfortableLeft"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        ApplyLocalized(title, TextBlock.TextProperty, new LanguageLocalizeExtension(new Binding("Text")));
        title.Classes.Add("Body");
        content.Children.Add(title);

        var badge = new Border
        {
            CornerRadius = GetStaticResource<CornerRadius>("CornerRadiusControl"),
            MinWidth = 18,
            Height = 17,
            Padding = GetStaticResource<Thickness>("GapTightX"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);
        badge.Classes.Add("RowBadge");
        // The double negation turns BadgeCount into a boolean, so a count of 0 leaves IsShown off
        // and a count of 3 turns it on.
        badge.BindClass("IsShown", new Binding("!!BadgeCount"), null!);
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BlueBrush"));
        badge.Styles.Add(DynamicStyle(
            x => x.OfType<TextBlock>().Class("Micro"),
            TextBlock.ForegroundProperty, "AppSidebarBrush"));
        // A fresh TextBlock is built for each badge because a control can have only one parent.
        badge.Child = BuildBadgeText();
        content.Children.Add(badge);

        // The accent and the content grid share one Panel, so the bar overlays the grid's left
        // margin instead of taking a grid column.
        row.Child = new Panel { Children = { accent, content } };

        return row;
    }

    /// <summary>
    /// The rail badge is a 16-pixel circle pinned to the entry's top-right corner, outlined in the
    /// sidebar brush, and it shows the same BadgeCount as the row badge.
    /// </summary>
    private Border BuildRailBadge()
    {
        var badge = new Border
        {
            BorderThickness = GetStaticResource<Thickness>("BorderEmphasis"),
            CornerRadius = GetStaticResource<CornerRadius>("CornerRadiusCircle"),
            MinWidth = 16,
            Height = 16,
            Padding = new Thickness(0),
            Margin = GetStaticResource<Thickness>("GapDefaultRight"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.Classes.Add("RailBadge");
        badge.BindClass("IsShown", new Binding("!!BadgeCount"), null!);
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BlueBrush"));
        badge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AppSidebarBrush"));

        var text = BuildBadgeText();
        text.Classes.Add("RailBadgeText");
        badge.Child = text;

        return badge;
    }

    /// <summary>
    /// Both badge kinds use this text; callers may add their own classes to it afterwards, as the
    /// rail badge does.
    /// </summary>
    private static TextBlock BuildBadgeText()
    {
        var text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding("BadgeCount"));
        text.Classes.Add("Micro");
        return text;
    }

    /// <summary>
    /// The lookup happens once, at build time. A missing key or a value of another type yields
    /// default, so for example a missing GapTight gives spacing 0 and a missing CornerRadiusControl
    /// gives square corners.
    /// </summary>
    private T? GetStaticResource<T>(string key) =>
        this.FindResource(key) is T value ? value : default;

    /// <summary>
    /// The binding climbs the logical tree to the nearest Window and reads a property of its
    /// DataContext; for example, "PinPageCommand" becomes the path DataContext.PinPageCommand.
    /// </summary>
    private static Binding WindowCommand(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical }
        };

    /// <summary>
    /// Wraps a selector and one property in a Style whose value is a dynamic resource, so the brush
    /// updates when the resource behind resourceKey changes.
    /// </summary>
    private static Style DynamicStyle(Func<Selector?, Selector> selector, AvaloniaProperty property, string resourceKey) =>
        new(selector)
        {
            Setters = { new Setter(property, new DynamicResourceExtension(resourceKey)) }
        };

    /// <summary>
    /// The markup extension is used outside XAML, so its value is requested by hand. If it returns
    /// a binding, the target is bound; otherwise the returned value is set directly.
    /// </summary>
    private static void ApplyLocalized(AvaloniaObject target, AvaloniaProperty property, LanguageLocalizeExtension extension)
    {
        var value = extension.ProvideValue(new ValueTargetProvider(target, property));
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// This is a minimal service provider for ProvideValue. It answers only IProvideValueTarget,
    /// with itself, so the extension can see the target object and property, and returns null for
    /// any other service.
    /// </summary>
    private sealed class ValueTargetProvider : IServiceProvider, IProvideValueTarget
    {
        public ValueTargetProvider(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
