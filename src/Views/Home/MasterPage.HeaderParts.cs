/*
 * Builds parts of the window's header in code: a horizontal items panel and a round avatar showing
 * initials. Sizes, spacing, radius and thickness are read once from resources, and any value that
 * is missing or of the wrong type leaves the control's default. Brushes are bound to resource
 * observables instead, so they follow later resource changes.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using CytaVex.Apps.Services;
using CytaVex.Apps.ViewModels.Home;
using ReactiveUI;

namespace CytaVex.Apps.Views.Home;

/// <summary>
/// Master page showing navigation.
/// </summary>
public partial class MasterPage : ReactiveWindow<MasterPageViewModel>, IScreen
{
    /// <summary>
    /// Builds the horizontal items panel with tight spacing.
    /// </summary>
    private StackPanel BuildHorizontalPanel()
    {
        var panel = new StackPanel();
        // Template priority still lets a later local value override this orientation.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);

        // Spacing is only set when "GapTight" resolves to a double.
        if (this.TryFindResource("GapTight", out var gap) && gap is double spacing)
        {
            panel.SetValue(StackPanel.SpacingProperty, spacing, BindingPriority.Template);
        }

        return panel;
    }

    /// <summary>
    /// Builds the round avatar showing the bound item's initials.
    /// </summary>
    private Border BuildAvatar()
    {
        var avatar = new Border();

        if (this.TryFindResource("MetricAvatar", out var size) && size is double avatarSize)
        {
            // Equal width and height plus the circle radius make the border round.
            avatar.Width = avatarSize;
            avatar.Height = avatarSize;
        }

        if (this.TryFindResource("CornerRadiusCircle", out var radius) && radius is CornerRadius cornerRadius)
        {
            avatar.CornerRadius = cornerRadius;
        }

        // Resolving from the avatar means the brush updates once the avatar is in the tree and
        // whenever the resource changes.
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("HoverBackground"));
        avatar.Bind(Border.BorderBrushProperty, avatar.GetResourceObservable("AppCardBrush"));

        if (this.TryFindResource("BorderThin", out var thickness) && thickness is Thickness borderThickness)
        {
            avatar.BorderThickness = borderThickness;
        }

        var initials = new TextBlock();
        avatar.Child = initials;
        initials.Classes.Add("Meta");
        // The path resolves against the inherited DataContext, such as the bound item.
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;

        return avatar;
    }
}
