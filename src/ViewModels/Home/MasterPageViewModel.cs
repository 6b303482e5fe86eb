using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.Startup;
using CytaVex.Apps.ViewModels.Authorization;
using CytaVex.Apps.Views;
using CytaVex.Apps.Views.Home;
using CytaVex.Assistant;
using CytaVex.Realtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.Home;

/// <summary>The main window's shell: menu, sidebar, pages, search, notifications and sliding panels.</summary>
public class MasterPageViewModel : ViewModelBase, IScreen
{
    private const int MaxRecentItems = 8;
    private readonly IRealtimeBus _realtimeBus;
    private readonly IAssistantModel _assistantModel;
    private readonly CompositeDisposable _pollers = new();
    private MenuEntry? _selectedMenuEntry;

    public MasterPageViewModel(IRealtimeBus realtimeBus, IAssistantModel assistantModel)
    {
        _realtimeBus = realtimeBus;
        _assistantModel = assistantModel;
        MenuEntries = BuildMenu();
        VisibleMenuEntries = new ObservableCollection<MenuEntry>(MenuEntries);
        PinnedItems = new ObservableCollection<SidebarEntityItem>((AppSettingsManager.Instance.Settings.PinnedItems ?? [])
            .Select(p => new SidebarEntityItem(p.Name, p.EntityType, p.Key, p.EntityId)));
        SearchVm = new SearchViewModel(this);

        ToggleSidebarCommand = ReactiveCommand.Create(() => { IsSidebarCollapsed = !IsSidebarCollapsed; });
        GoHomeCommand = ReactiveCommand.CreateFromTask(() => NavigateToPageAsync(typeof(DashboardViewModel)));
        OpenSidebarEntityCommand = ReactiveCommand.CreateFromTask<SidebarEntityItem>(OpenEntityAsync);
        PinSidebarEntityCommand = ReactiveCommand.CreateFromTask<SidebarEntityItem>(TogglePinAsync);
        RemoveRecentCommand = ReactiveCommand.Create<SidebarEntityItem>(item => { RecentItems.Remove(item); });
        MoveFavoriteUpCommand = ReactiveCommand.CreateFromTask<SidebarEntityItem>(item => MovePinAsync(item, -1));
        MoveFavoriteDownCommand = ReactiveCommand.CreateFromTask<SidebarEntityItem>(item => MovePinAsync(item, 1));
        ToggleCategoryCommand = ReactiveCommand.Create<MenuEntry>(ToggleCategory);
        PinPageCommand = ReactiveCommand.CreateFromTask<MenuEntry>(async entry =>
        {
            var item = new SidebarEntityItem(entry.Text, "Page", entry.Page!.PageViewModelType.FullName!);
            if (!PinnedItems.Contains(item)) await TogglePinAsync(item);
        });
        OpenNotificationCommand = ReactiveCommand.CreateFromTask<NotificationItem>(OpenNotificationAsync);
        MarkNotificationReadCommand = ReactiveCommand.CreateFromTask<NotificationItem>(n => _realtimeBus.MarkAsReadAsync(n.Dto.Id));

        _pollers.Add(SlidingContentService.Instance.WhenAnyValue(s => s.SlidingContent)
            .Subscribe(content => IsSlidingContentOpen = content != null));
        _pollers.Add(SlidingContentService.Instance.WhenAnyValue(s => s.SlidingTopContent)
            .Subscribe(content => IsSlidingTopContentOpen = content != null));
        EventHandler onNotifications = (_, _) => RefreshNotifications();
        _realtimeBus.NotificationsChanged += onNotifications;
        _pollers.Add(Disposable.Create(() => _realtimeBus.NotificationsChanged -= onNotifications));
        // the times shown ("WhenText") and the badges are refreshed each minute
        _pollers.Add(Observable.Interval(TimeSpan.FromMinutes(1), RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshNotifications()));
        RefreshNotifications();
    }

    public RoutingState Router { get; } = new();
    public SearchViewModel SearchVm { get; }
    public List<MenuEntry> MenuEntries { get; }
    public ObservableCollection<MenuEntry> VisibleMenuEntries { get; }
    public ObservableCollection<SidebarEntityItem> PinnedItems { get; }
    public ObservableCollection<SidebarEntityItem> RecentItems { get; } = [];
    public ObservableCollection<NotificationItem> Notifications { get; } = [];

    [Reactive] public IRoutableViewModel? CurrentPage { get; set; }
    [Reactive] public bool IsSidebarCollapsed { get; set; }
    [Reactive] public bool IsSlidingContentOpen { get; set; }
    [Reactive] public bool IsSlidingTopContentOpen { get; set; }
    [Reactive] public string? PreferredUiLanguage { get; set; }
    [Reactive] public int UnreadNotificationCount { get; set; }

    public string UserName => ApplicationLocalDataProvider.LoginResult?.User?.Name ?? string.Empty;

    public string Initials => string.Concat(UserName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(word => char.ToUpperInvariant(word[0])));

    /// <summary>The selected menu row; choosing a page row navigates there.</summary>
    public MenuEntry? SelectedMenuEntry
    {
        get => _selectedMenuEntry;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedMenuEntry, value);
            if (value?.Page is { } page && page.PageViewModelType != CurrentPage?.GetType())
                _ = NavigateToPageAsync(page.PageViewModelType);
        }
    }

    public ReactiveCommand<Unit, Unit> ToggleSidebarCommand { get; }
    public ReactiveCommand<Unit, Unit> GoHomeCommand { get; }
    public ReactiveCommand<SidebarEntityItem, Unit> OpenSidebarEntityCommand { get; }
    public ReactiveCommand<SidebarEntityItem, Unit> PinSidebarEntityCommand { get; }
    public ReactiveCommand<SidebarEntityItem, Unit> RemoveRecentCommand { get; }
    public ReactiveCommand<SidebarEntityItem, Unit> MoveFavoriteUpCommand { get; }
    public ReactiveCommand<SidebarEntityItem, Unit> MoveFavoriteDownCommand { get; }
    public ReactiveCommand<MenuEntry, Unit> ToggleCategoryCommand { get; }
    public ReactiveCommand<MenuEntry, Unit> PinPageCommand { get; }
    public ReactiveCommand<NotificationItem, Unit> OpenNotificationCommand { get; }
    public ReactiveCommand<NotificationItem, Unit> MarkNotificationReadCommand { get; }

    public event EventHandler? UnFocusSearchTextBoxEvent;

    public void UnFocusSearchTextBox() => UnFocusSearchTextBoxEvent?.Invoke(this, EventArgs.Empty);

    /// <summary>Shows the dashboard the first time the window is activated.</summary>
    public async Task InitializeAsync()
    {
        if (CurrentPage is null)
            await NavigateToPageAsync(typeof(DashboardViewModel));
    }

    /// <summary>Opens the nth page of the menu (1-based); numbers past the menu do nothing.</summary>
    public void NavigateToMenuNumber(int number)
    {
        var page = MenuEntries.Where(e => !e.IsCategoryHeader).ElementAtOrDefault(number - 1);
        if (page != null)
            _ = NavigateToPageAsync(page.Page!.PageViewModelType);
    }

    public Task NavigateToPageAsync(Type pageViewModelType) => OpenPageAsync(pageViewModelType, null);

    /// <summary>Opens a sidebar item: its page, handed the item when it names an entity of that page.</summary>
    public Task OpenEntityAsync(SidebarEntityItem item) =>
        item.PageType is { } type ? OpenPageAsync(type, item.EntityId is null ? null : item) : Task.CompletedTask;

    public void AddRecent(SidebarEntityItem item)
    {
        RecentItems.Remove(item);
        RecentItems.Insert(0, item);
        while (RecentItems.Count > MaxRecentItems)
            RecentItems.RemoveAt(RecentItems.Count - 1);
    }

    public Task OpenAiAssistantAsync() =>
        SlidingContentService.Instance.OpenSlidingContentAsync(new AiAssistantViewModel(_assistantModel), onTop: true);

    /// <summary>Stops this shell's subscriptions and timers; the window is going away.</summary>
    public void Deactivate() => _pollers.Dispose();

    private async Task OpenPageAsync(Type pageViewModelType, SidebarEntityItem? item)
    {
        if (pageViewModelType == typeof(LoginPageViewModel))
        {
            await SignOutAsync();
            return;
        }

        var page = (IRoutableViewModel)(item is null
            ? ApplicationServiceProvider.CreateInstanceWithOptionalArguments(pageViewModelType, this)
            : ApplicationServiceProvider.CreateInstanceWithOptionalArguments(pageViewModelType, this, item));
        await Router.NavigateAndReset.Execute(page);
        CurrentPage = page;
        foreach (var entry in MenuEntries)
            entry.IsSelected = entry.Page?.PageViewModelType == pageViewModelType;
        _selectedMenuEntry = MenuEntries.FirstOrDefault(e => e.IsSelected);
        this.RaisePropertyChanged(nameof(SelectedMenuEntry));
    }

    /// <summary>Ends the session and shows a fresh login window; the program keeps running.</summary>
    private async Task SignOutAsync()
    {
        await _realtimeBus.StopAsync();
        Deactivate();
        ApplicationLocalDataProvider.LoginResult = null;
        ApplicationLocalDataProvider.CurrentUserRole = null;
        ApplicationLocalDataProvider.Permissions = null;
        SlidingContentService.Instance.CloseSlidingContent<object>(null);
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var shell = desktop.MainWindow;
            var login = new InitialWindow { DataContext = new InitialWindowViewModel(signedOut: true) };
            desktop.MainWindow = login;
            login.Show();
            if (shell is MasterPage masterPage)
            {
                masterPage.IsAppExitOnClose = false;
                masterPage.Close();
            }
        }
    }

    private static List<MenuEntry> BuildMenu()
    {
        var entries = new List<MenuEntry>();
        var number = 0;
        foreach (var category in AppBootstrapper.Modules.MenuContributions.GroupBy(c => c.Category))
        {
            entries.Add(new MenuEntry(category.Key));
            entries.AddRange(category.Select(page =>
                new MenuEntry(category.Key, page) { ShortcutHint = ++number <= 9 ? $"Ctrl+{number}" : null }));
        }

        return entries;
    }

    private void ToggleCategory(MenuEntry header)
    {
        header.IsExpanded = !header.IsExpanded;
        var folded = MenuEntries.Where(e => e.IsCategoryHeader && !e.IsExpanded).Select(e => e.Category).ToHashSet();
        VisibleMenuEntries.Clear();
        foreach (var entry in MenuEntries.Where(e => e.IsCategoryHeader || !folded.Contains(e.Category)))
            VisibleMenuEntries.Add(entry);
    }

    private async Task TogglePinAsync(SidebarEntityItem item)
    {
        if (!PinnedItems.Remove(item))
            PinnedItems.Add(item);
        await SavePinsAsync();
    }

    private async Task MovePinAsync(SidebarEntityItem item, int delta)
    {
        var index = PinnedItems.IndexOf(item);
        if (index < 0 || index + delta < 0 || index + delta >= PinnedItems.Count)
            return;
        PinnedItems.Move(index, index + delta);
        await SavePinsAsync();
    }

    private Task SavePinsAsync()
    {
        AppSettingsManager.Instance.Settings.PinnedItems =
            [.. PinnedItems.Select(p => new PinnedItemSetting(p.Name, p.EntityType, p.Key, p.EntityId))];
        return AppSettingsManager.Instance.SaveSettings();
    }

    private async Task OpenNotificationAsync(NotificationItem notification)
    {
        await _realtimeBus.MarkAsReadAsync(notification.Dto.Id);
        var target = MenuEntries.FirstOrDefault(e => e.Page != null && e.Text == notification.Dto.Target);
        if (target != null)
            await NavigateToPageAsync(target.Page!.PageViewModelType);
    }

    private void RefreshNotifications()
    {
        var all = _realtimeBus.Notifications;
        Notifications.Clear();
        foreach (var notification in all)
            Notifications.Add(new NotificationItem(notification));
        UnreadNotificationCount = all.Count(n => !n.IsRead);
        foreach (var entry in MenuEntries.Where(e => e.Page != null))
            entry.BadgeCount = all.Count(n => !n.IsRead && n.Target == entry.Text);
    }
}
