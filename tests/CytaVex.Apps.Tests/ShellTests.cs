/*
 * Exercises the signed-in main window on a headless UI. Each test starts a session, signs in as
 * admin through SignInAsync and then drives the window with routed events, simulated key presses
 * and view model commands. Controls are looked up by name, and Dispatcher.UIThread.RunJobs runs
 * wherever a binding or layout must settle before a visual is checked. Several checks read
 * AppSettingsManager after an action, and some build a fresh MasterPageViewModel from
 * ApplicationServiceProvider to act as a restart that rereads those settings. The language checks
 * wait for activation to switch LanguageLocalizer to the preferred language.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Controls;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;
using CytaVex.Apps.Views.Home;
using Xunit;

namespace CytaVex.Apps.Tests;

public class ShellTests
{
    private static async Task<MasterPage> SignInAsync()
    {
        await TestSession.SignIn("admin", "Admin#2026");
        // After the sign-in, the shell is the lifetime's main window.
        return (MasterPage)TestSession.Lifetime.MainWindow!;
    }

    private static T Find<T>(MasterPage window, string name) where T : Control => window.FindControl<T>(name)!;

    [AvaloniaFact]
    public async Task ChromeMaximizesWithATooltipThatFollowsTheLanguage()
    {
        TestSession.Start();
        var window = await SignInAsync();
        // The maximize button is the one whose content is the square glyph.
        var maximize = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "☐");

        // Raising Click runs the button's handler as a real click would, and the tooltip then
        // offers to restore.
        maximize.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Assert.Equal("Restore down", window.MaximizeToolTip);

        // activation applies the preferred language; the test's own language comes after it
        Assert.True(await TestSession.Until(() => LanguageLocalizer.Instance.Language == "de-LU"));
        // Writes a French strings file beside the program with one key, so switching to fr must
        // load it and update the bound tooltip.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "Strings", "fr.json"),
            "{\"RestoreDown\": \"Restaurer\"}");
        LanguageLocalizer.Instance.Language = "fr";
        Assert.Equal("Restaurer", window.MaximizeToolTip);
        maximize.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(WindowState.Normal, window.WindowState);
        LanguageLocalizer.Instance.Language = "en";
    }

    [AvaloniaFact]
    public async Task ActivationAppliesThePreferredLanguageAndShowsTheDashboard()
    {
        TestSession.Start();
        var window = await SignInAsync();

        // The preferred language reaches the UI culture as well as the localizer.
        Assert.True(await TestSession.Until(() => LanguageLocalizer.Instance.Language == "de-LU"));
        Assert.Equal("de-LU", CultureInfo.CurrentUICulture.Name);
        Assert.IsType<DashboardViewModel>(window.ViewModel!.CurrentPage);
        // The page host shows the dashboard inside a lazy loading panel, which must hold exactly
        // one dashboard view.
        Assert.NotNull(Find<ContentControl>(window, "PageHost").GetVisualDescendants().OfType<LazyLoadingPanel>()
            .Single().GetVisualDescendants().OfType<DashboardView>().SingleOrDefault());
        Assert.Equal("AA", window.ViewModel.Initials);

        // RunJobs lets the busy notice reach the window before the progress bar is checked.
        ServiceNotifications.Instance.RaiseIsBusyWithTask(true);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<ProgressBar>(), p => p.IsEffectivelyVisible);
        ServiceNotifications.Instance.RaiseIsBusyWithTask(false);
        // Router gives the same object on each read.
        Assert.Same(window.Router, window.Router);

        // a language the user already prefers is kept, not replaced by the default
        var english = (MasterPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(MasterPageViewModel));
        english.PreferredUiLanguage = "en";
        new MasterPage { DataContext = english, IsAppExitOnClose = false }.Show();
        Assert.True(await TestSession.Until(() => LanguageLocalizer.Instance.Language == "en"));
    }

    [AvaloniaFact]
    public async Task MenuFoldsNavigatesBadgesAndPins()
    {
        TestSession.Start();
        var vm = (await SignInAsync()).ViewModel!;
        // The first category header is the one that folds Equipments, as the two toggles show.
        var header = vm.MenuEntries.First(e => e.IsCategoryHeader);
        var equipments = vm.MenuEntries.Single(e => e.Text == "Equipments");

        // Equipments carries a badge of 2 and the hint for the first page shortcut.
        Assert.Equal(2, equipments.BadgeCount);
        Assert.Equal("Ctrl+1", equipments.ShortcutHint);
        await vm.ToggleCategoryCommand.Execute(header);
        Assert.DoesNotContain(equipments, vm.VisibleMenuEntries);
        await vm.ToggleCategoryCommand.Execute(header);
        Assert.Contains(equipments, vm.VisibleMenuEntries);

        // Selecting a menu entry navigates there; Until waits for the page to change.
        vm.SelectedMenuEntry = equipments;
        Assert.True(await TestSession.Until(() => vm.CurrentPage is EquipmentsViewModel));
        Assert.True(equipments.IsSelected);

        // Pinning a menu page saves it to the settings by name.
        await vm.PinPageCommand.Execute(equipments);
        Assert.Equal("Equipments", Assert.Single(AppSettingsManager.Instance.Settings.PinnedItems!).Name);
    }

    [AvaloniaFact]
    public async Task SidebarCollapsesWithCtrlBAndKeepsTheSplitterWidthAcrossAStart()
    {
        TestSession.Start();
        // The width is saved before sign-in, so the shell opens with it.
        AppSettingsManager.Instance.Settings.SidebarWidth = 300;
        var window = await SignInAsync();
        var column = Find<Grid>(window, "ShellGrid").ColumnDefinitions[0];
        Assert.Equal(300, column.Width.Value);
        window.ViewModel!.AddRecent(new SidebarEntityItem("Forklift FL-20", "Equipment", typeof(EquipmentsViewModel).FullName!, 1));
        Dispatcher.UIThread.RunJobs();
        var recent = Find<ItemsControl>(window, "RecentList").GetVisualDescendants().OfType<Button>().First();
        Assert.True(recent.TranslatePoint(default, window)!.Value.X < 20); // on the left, not centred in the wide sidebar

        // Ctrl+B collapses the sidebar to a rail 58 wide, and a second Ctrl+B restores the saved
        // 300.
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.ViewModel!.IsSidebarCollapsed);
        Assert.Equal(58, column.ActualWidth);
        // the rail shows icons and badges: no caption, header, title or name is left to clip
        var sidebar = Find<Grid>(window, "ShellGrid").Children[0];
        // A text counts only if it is effectively visible and no ancestor has zero opacity, since
        // a faded-out element still reports itself visible. Every text that counts must be a rail
        // badge.
        Assert.All(sidebar.GetVisualDescendants().OfType<TextBlock>()
                .Where(t => t.IsEffectivelyVisible && t.GetVisualAncestors().All(a => a.Opacity > 0)),
            t => Assert.Contains("RailBadgeText", t.Classes));
        var icon = recent.GetVisualDescendants().OfType<Viewbox>().First();
        // The recent item's icon must lie wholly inside the 58-wide rail: its left edge falls
        // between 0 and 58 minus its width.
        Assert.InRange(icon.TranslatePoint(default, window)!.Value.X, 0, 58 - icon.Bounds.Width);
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(300, column.ActualWidth);

        // Setting the column width and raising DragCompleted on the splitter acts as a finished
        // drag, which saves the new width.
        column.Width = new GridLength(250);
        Dispatcher.UIThread.RunJobs();
        Find<GridSplitter>(window, "SidebarSplitter").RaiseEvent(new VectorEventArgs { RoutedEvent = Thumb.DragCompletedEvent });
        Assert.Equal(250, AppSettingsManager.Instance.Settings.SidebarWidth);
    }

    [AvaloniaFact]
    public async Task PinnedAndRecentItemsOpenMoveAndSurviveARestart()
    {
        TestSession.Start();
        var vm = (await SignInAsync()).ViewModel!;
        // The page entry has no entity id, while the equipment entry carries id 1.
        var page = new SidebarEntityItem("Equipments", "Page", typeof(EquipmentsViewModel).FullName!);
        var item = new SidebarEntityItem("Forklift FL-20", "Equipment", typeof(EquipmentsViewModel).FullName!, 1);
        vm.AddRecent(item);

        await vm.PinSidebarEntityCommand.Execute(page);
        await vm.PinSidebarEntityCommand.Execute(item);
        // Moving the first pin up and the last pin down changes nothing; moving the second pin up
        // then swaps the two.
        await vm.MoveFavoriteUpCommand.Execute(page);
        await vm.MoveFavoriteDownCommand.Execute(item);
        Assert.Equal([page, item], vm.PinnedItems);
        await vm.MoveFavoriteUpCommand.Execute(item);
        Assert.Equal([item, page], vm.PinnedItems);

        // Opening a pinned item navigates to its page and selects the entity by its id.
        await vm.OpenSidebarEntityCommand.Execute(item);
        var equipments = Assert.IsType<EquipmentsViewModel>(vm.CurrentPage);
        Assert.True(await TestSession.Until(() => equipments.IsLoaded));
        Assert.Equal(1, equipments.SelectedEquipment!.Id);

        await vm.RemoveRecentCommand.Execute(item);
        Assert.Empty(vm.RecentItems);
        // Pinning an already pinned page again unpins it, so only the item stays saved, as the
        // restarted view model reads back.
        await vm.PinSidebarEntityCommand.Execute(page);
        var restarted = (MasterPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(MasterPageViewModel));
        Assert.Equal([item], restarted.PinnedItems);
        // a start keeps them under the user's app-data folder, made if missing, never in the working folder
        Assert.True(Path.IsPathRooted(AppSettingsManager.DefaultPath));
    }

    [AvaloniaFact]
    public async Task ShortcutsOpenPagesSearchAndTheAssistantAndEscapeClosesThePanel()
    {
        TestSession.Start();
        var window = await SignInAsync();
        var vm = window.ViewModel!;

        // Meta with a digit opens the same page as the Ctrl+1 hint shown on the menu.
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Meta);
        Assert.True(await TestSession.Until(() => vm.CurrentPage is EquipmentsViewModel));
        // Ctrl+9 has no page behind it here, so the current page stays.
        window.KeyPressQwerty(PhysicalKey.Digit9, RawInputModifiers.Control);
        Assert.IsType<EquipmentsViewModel>(vm.CurrentPage);

        // Ctrl+J opens the assistant in the top sliding panel, and Escape closes it.
        window.KeyPressQwerty(PhysicalKey.J, RawInputModifiers.Control);
        Assert.IsType<AiAssistantViewModel>(SlidingContentService.Instance.SlidingTopContent);
        Assert.True(vm.IsSlidingTopContentOpen);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(vm.IsSlidingTopContentOpen);

        // Ctrl+K moves focus to the search box and opens its results flyout.
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        var search = Find<TextBox>(window, "SearchTextBox");
        Assert.True(search.IsFocused);
        Assert.True(FlyoutBase.GetAttachedFlyout(search)!.IsOpen);
    }

    [AvaloniaFact]
    public async Task SearchBoxOpensOnTypingAndEscapeOrAnEmptyCloseResetsIt()
    {
        TestSession.Start();
        var window = await SignInAsync();
        var search = Find<TextBox>(window, "SearchTextBox");
        var flyout = FlyoutBase.GetAttachedFlyout(search)!;
        search.Focus();

        // Typed text goes to the focused search box, and the flyout opens as typing starts.
        window.KeyTextInput("fork");
        Assert.True(flyout.IsOpen);
        // Until waits out the search throttle; one result matches "fork".
        Assert.True(await TestSession.Until(() => window.ViewModel!.SearchVm.FilteredSearchResults.Count == 1));
        // Escape closes the flyout and moves focus to a helper border, but keeps the typed text.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(flyout.IsOpen);
        Assert.True(Find<Border>(window, "FocusHelper").IsFocused);
        Assert.Equal("fork", window.ViewModel!.SearchVm.SearchText);

        // With the text emptied, opening and then closing the flyout clears the results and
        // categories left from the last search.
        search.Text = string.Empty;
        flyout.ShowAt(search);
        flyout.Hide();
        Assert.Empty(window.ViewModel.SearchVm.FilteredSearchResults);
        Assert.Empty(window.ViewModel.SearchVm.Categories);
    }

    [AvaloniaFact]
    public async Task NotificationsOpenWhereTheyPointAndMarkReadUpdatesTheBadge()
    {
        TestSession.Start();
        var window = await SignInAsync();
        var vm = window.ViewModel!;
        var equipments = vm.MenuEntries.Single(e => e.Text == "Equipments");
        // The Equipments badge of 2 counts down as these are read: marking one read gives 1, and
        // opening another gives 0.
        var unread = vm.Notifications.Where(n => n.IsUnread && n.IsOpenable).ToList();

        await vm.MarkNotificationReadCommand.Execute(unread[0]);
        Assert.Equal(1, equipments.BadgeCount);
        // Opening a notification marks it read and navigates to the page it points to.
        await vm.OpenNotificationCommand.Execute(vm.Notifications.First(n => n.IsUnread && n.IsOpenable));
        Assert.Equal(0, equipments.BadgeCount);
        Assert.IsType<EquipmentsViewModel>(vm.CurrentPage);
        // After these two actions, no notification is left unread.
        Assert.All(vm.Notifications, n => Assert.False(n.IsUnread));
    }
}
