/*
 * Builds in code the visual for one notification row inside an ItemsControl, plus small helpers
 * for resources, localized text and commands. The row is a borderless button around a card whose
 * grid holds an unread dot, a stack of title, detail and time text, a status label and a
 * mark-as-read button. Plain bindings resolve against the row's notification item, while both
 * commands are found on the DataContext of the nearest ItemsControl ancestor and receive the item
 * as their parameter. Static resources are read once at build time, and dynamic brushes follow
 * later resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using CytaVex.Apps.MVVM.Extensions;
using CytaVex.Apps.ViewModels.Home;
using ReactiveUI;

namespace CytaVex.Apps.Views.Home;

public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
{
    /// <summary>
    /// Returns a new control tree each call, so each row gets its own instances; serviceProvider is
    /// only used to resolve the localized "MarkRead" text.
    /// </summary>
    private Control BuildNotificationItem(IServiceProvider serviceProvider)
    {
        var itemButton = new Button();
        itemButton.Classes.Add("NoPadding");
        itemButton.Classes.Add("HasNoScale");
        itemButton.Background = Brushes.Transparent;
        itemButton.BorderThickness = new Thickness(0);
        itemButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        itemButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // When IsOpenable is false the row stops receiving pointer input, so clicking it does not
        // run the open command.
        itemButton.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsOpenable"));
        itemButton.Bind(Button.CommandProperty, ItemsControlCommand("OpenNotificationCommand"));
        // A path-less Binding yields the DataContext itself, so the command receives the
        // notification item rather than a property of it.
        itemButton.Bind(Button.CommandParameterProperty, new Binding());

        var card = new Border();
        itemButton.Content = card;
        SetStaticResource(card, Border.CornerRadiusProperty, "CornerRadiusControl");
        SetStaticResource(card, Decorator.PaddingProperty, "PaddingSnug");
        SetStaticResource(card, Layoutable.MarginProperty, "GapTightBottom");
        card.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
        BindDynamicResource(card, Border.BackgroundProperty, "WhiteSmokeBrush");

        // The star column gives the text stack all leftover width, which is what lets the title
        // trim while the dot, status and button keep their natural sizes.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        card.Child = grid;

        var unreadDot = new Border();
        grid.Children.Add(unreadDot);
        Grid.SetColumn(unreadDot, 0);
        unreadDot.Width = 6;
        unreadDot.Height = 6;
        SetStaticResource(unreadDot, Border.CornerRadiusProperty, "CornerRadiusCircle");
        unreadDot.VerticalAlignment = VerticalAlignment.Center;
        SetStaticResource(unreadDot, Layoutable.MarginProperty, "GapDefaultRight");
        // The dot and the mark-read button share IsUnread, so both disappear together once an item
        // is read.
        unreadDot.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));
        BindDynamicResource(unreadDot, Border.BackgroundProperty, "SaturatedBlueBrush");

        var textStack = new StackPanel();
        grid.Children.Add(textStack);
        Grid.SetColumn(textStack, 1);
        SetStaticResource(textStack, StackPanel.SpacingProperty, "GapTight");

        var titleText = new TextBlock();
        textStack.Children.Add(titleText);
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.Classes.Add("BodyStrong");
        // The title stays on one line with an ellipsis, whereas the detail below wraps to as many
        // lines as it needs.
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;

        var detailText = new TextBlock();
        textStack.Children.Add(detailText);
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Classes.Add("Meta");
        detailText.TextWrapping = TextWrapping.Wrap;

        var whenText = new TextBlock();
        textStack.Children.Add(whenText);
        whenText.Bind(TextBlock.TextProperty, new Binding("WhenText"));
        whenText.Bind(Visual.IsVisibleProperty, new Binding("HasWhen"));
        whenText.Classes.Add("Micro");
        whenText.Opacity = 0.7;

        var statusText = new TextBlock();
        grid.Children.Add(statusText);
        Grid.SetColumn(statusText, 2);
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusText.Classes.Add("Micro");
        statusText.VerticalAlignment = VerticalAlignment.Center;
        SetStaticResource(statusText, Layoutable.MarginProperty, "GapDefaultLeft");

        var markReadButton = new Button();
        grid.Children.Add(markReadButton);
        Grid.SetColumn(markReadButton, 3);
        markReadButton.Classes.Add("SmallScale");
        markReadButton.Classes.Add("NoPadding");
        markReadButton.Background = Brushes.Transparent;
        markReadButton.VerticalAlignment = VerticalAlignment.Center;
        SetStaticResource(markReadButton, Layoutable.MarginProperty, "GapDefaultLeft");
        markReadButton.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));
        SetLocalized(markReadButton, ToolTip.TipProperty, "MarkRead", serviceProvider);
        markReadButton.Bind(Button.CommandProperty, ItemsControlCommand("MarkNotificationReadCommand"));
        markReadButton.Bind(Button.CommandParameterProperty, new Binding());

        var markReadText = new TextBlock();
        markReadButton.Content = markReadText;
        markReadText.Classes.Add("Micro");
        BindDynamicResource(markReadText, TextBlock.ForegroundProperty, "SaturatedBlueBrush");
        SetLocalized(markReadText, TextBlock.TextProperty, "MarkRead", serviceProvider);

        return itemButton;
    }

    private static Binding ItemsControlCommand(string commandName)
    {
        // FindAncestor walks up from the row to the first ItemsControl, so
        // "MarkNotificationReadCommand" becomes "DataContext.MarkNotificationReadCommand" read
        // from the list's view model, not from the item.
        return new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The resource is looked up from this window at call time and stored as a fixed value, so
        // a later change to that resource does not reach the control.
        target.SetValue(property, this.FindResource(key));
    }

    private static void BindDynamicResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The observable starts from the target's own place in the tree and pushes a new value
        // whenever the resource changes, for example on a theme switch.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The extension may yield either a binding that follows language changes or a plain value,
        // and the branch below applies whichever one it returns.
        var value = new LanguageLocalizeExtension(key).ProvideValue(serviceProvider);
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
