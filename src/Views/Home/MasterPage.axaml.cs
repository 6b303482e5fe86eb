/*
 * Runs the main shell window: the constructor loads the XAML, then the shell and code-built parts,
 * then attaches handlers for closing, sidebar resizing, the search box flyout and window-wide
 * keyboard shortcuts. The sidebar is the first column of ShellGrid; its width is restored from and
 * saved to AppSettingsManager, clamped to 180–420 pixels, and the view model's collapsed flag
 * shrinks it to a 58-pixel minimum. Maximize state is mirrored into two direct properties,
 * refreshed whenever WindowState or the localizer's language changes. The search box opens its
 * flyout as text arrives and clears search state when left or closed empty.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.ViewModels.Home;
using ReactiveUI;

namespace CytaVex.Apps.Views.Home
{
    public partial class MasterPage : ReactiveWindow<MasterPageViewModel>
        , IScreen
    {
        /// <summary>
        /// Direct properties let XAML bind to the maximize flag and tooltip, whose setters stay
        /// private.
        /// </summary>
        public static readonly DirectProperty<MasterPage, bool> IsWindowMaximizedProperty =
            AvaloniaProperty.RegisterDirect<MasterPage, bool>(nameof(IsWindowMaximized), o => o.IsWindowMaximized);

        public static readonly DirectProperty<MasterPage, string> MaximizeToolTipProperty =
            AvaloniaProperty.RegisterDirect<MasterPage, string>(nameof(MaximizeToolTip), o => o.MaximizeToolTip);

        private bool _isWindowMaximized;

        public MasterPage()
        {
            // InitializeComponent must come first so the named controls used by the later steps
            // exist.
            InitializeComponent();
            InitializeShell();
            InitializeParts();
            Closing += (_, _) =>
            {
                // Environment.Exit ends the whole process, so closing this window ends the
                // application unless IsAppExitOnClose is set false first.
                if (IsAppExitOnClose) Environment.Exit(0);
            };
            RestoreSidebarWidth();
            // The width is saved once per completed drag, not on every movement.
            SidebarSplitter.DragCompleted += (_, _) => PersistSidebarWidth();
            SearchTextBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Escape hides the results flyout and moves focus to FocusHelper, taking it
                    // off the search box.
                    FlyoutBase.GetAttachedFlyout(SearchTextBox).Hide();
                    FocusHelper.Focus();
                }
            };
            this.WhenActivated(disposables =>
            {
                ViewModel!.UnFocusSearchTextBoxEvent += (_, _) =>
                            {
                                FlyoutBase.GetAttachedFlyout(SearchTextBox).Hide();
                                FocusHelper.Focus();
                            };
                // WhenAnyValue emits the current value on subscription too, so the column is sized
                // at activation and on every later toggle.
                ViewModel
                    .WhenAnyValue(vm => vm.IsSidebarCollapsed)
                    .Subscribe(ApplySidebarWidth);
                // A language change retranslates the maximize tooltip; this subscription is
                // disposed on deactivation.
                disposables(
                    LanguageLocalizer.Instance
                        .WhenAnyValue(localizer => localizer.Language)
                        .Subscribe(_ => RefreshMaximizeState()));
            });
            // Tunnel routing lets the window see keys before the focused control, so shortcuts
            // work while typing in the search box.
            AddHandler(KeyDownEvent, OnShellKeyDown, RoutingStrategies.Tunnel);
            SearchTextBox.LostFocus += (sender, args) =>
            {
                // Search state is cleared only when the text is empty and the flyout is closed;
                // leaving with "abc" typed keeps the results.
                if (!string.IsNullOrEmpty(ViewModel!.SearchVm.SearchText))
                    return;
                if (FlyoutBase.GetAttachedFlyout(SearchTextBox).IsOpen == true)
                {
                    return;
                }
                ViewModel.SearchVm.ClearSearchStuff();
            };
            SearchTextBox.TextChanged += (_, _) =>
            {
                // Only typing that leaves non-empty text while the flyout is closed opens it and
                // returns focus to the box; typing while it is open does nothing here.
                if (!FlyoutBase.GetAttachedFlyout(SearchTextBox).IsOpen)
                {
                    if (string.IsNullOrEmpty(ViewModel!.SearchVm.SearchText))
                        return;
                    FlyoutBase.GetAttachedFlyout(SearchTextBox).ShowAt(SearchTextBox);
                    SearchTextBox.Focus();
                }
            };
            FlyoutBase.GetAttachedFlyout(SearchTextBox).Closed += (_, e) =>
            {
                // Closing the flyout with empty text clears search state, passing true to
                // ClearSearchStuff.
                if (string.IsNullOrEmpty(ViewModel!.SearchVm.SearchText))
                {
                    ViewModel.SearchVm.ClearSearchStuff(true);
                }
            };
        }

        private void RestoreSidebarWidth()
        {
            var width = AppSettingsManager.Instance.Settings.SidebarWidth;
            // The pattern rejects null and non-positive values; a stored 500 becomes 420 and 100
            // becomes 180.
            if (width is > 0)
            {
                ShellGrid.ColumnDefinitions[0].Width = new GridLength(Math.Clamp(width.Value, 180, 420), GridUnitType.Pixel);
            }
        }

        private void PersistSidebarWidth()
        {
            // A zero ActualWidth, as before layout has run, is not saved.
            double width = ShellGrid.ColumnDefinitions[0].ActualWidth;
            if (width <= 0)
            {
                return;
            }

            AppSettingsManager.Instance.Settings.SidebarWidth = Math.Clamp(width, 180, 420);
            AppSettingsManager.Instance.SaveSettings();
        }

        /// <summary>
        /// One RoutingState for the window's life, so every caller shares its navigation state.
        /// </summary>
        public RoutingState Router { get; } = new();

        /// <summary>
        /// Defaults to true, so closing this window ends the process unless a caller changes it.
        /// </summary>
        public bool IsAppExitOnClose { get; set; } = true;

        private void MoveWindow(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool IsWindowMaximized
        {
            get => _isWindowMaximized;
            private set => SetAndRaise(IsWindowMaximizedProperty, ref _isWindowMaximized, value);
        }

        private string _maximizeToolTip = string.Empty;

        public string MaximizeToolTip
        {
            get => _maximizeToolTip;
            private set => SetAndRaise(MaximizeToolTipProperty, ref _maximizeToolTip, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == WindowStateProperty)
                RefreshMaximizeState();
        }

        private void RefreshMaximizeState()
        {
            // FullScreen counts as maximized, so the toggle button returns it to Normal.
            IsWindowMaximized = WindowState is WindowState.Maximized or WindowState.FullScreen;
            MaximizeToolTip = LanguageLocalizer.Instance[IsWindowMaximized ? "RestoreDown" : "Maximize"];
        }

        private void ToggleMaximizeWindow(object? sender, RoutedEventArgs e)
        {
            WindowState = IsWindowMaximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void MinimizeWindow(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void SearchTextBoxPointerPressed(object? sender, PointerReleasedEventArgs e)
        {
            FlyoutBase.ShowAttachedFlyout((Control)sender!);
            (sender as TextBox).Focus();
        }

        private void OnShellKeyDown(object? sender, KeyEventArgs e)
        {
            // DataContext is checked instead of ViewModel; with no MasterPageViewModel set, keys
            // pass through untouched.
            if (DataContext is not MasterPageViewModel viewModel)
            {
                return;
            }

            // Escape is marked handled only when a panel was closed, so otherwise it still reaches
            // the focused control.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = CloseTheFrontPanel(viewModel);
                return;
            }

            // Either Meta or Control enables the shortcuts, whatever the platform.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Meta) && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                return;
            }

            switch (e.Key)
            {
                case >= Key.D1 and <= Key.D9:
                    // Subtracting D0 turns D1–D9 into 1–9; Ctrl+3 passes 3.
                    viewModel.NavigateToMenuNumber(e.Key - Key.D0);
                    e.Handled = true;
                    break;
                case Key.B:
                    // ReactiveCommand.Execute returns a cold observable, so Subscribe is what
                    // actually runs the command.
                    viewModel.ToggleSidebarCommand.Execute().Subscribe();
                    e.Handled = true;
                    break;
                case Key.K:
                    FlyoutBase.ShowAttachedFlyout(SearchTextBox);
                    SearchTextBox.Focus();
                    e.Handled = true;
                    break;
                case Key.J:
                    // The task is discarded; the key is handled without waiting for the assistant
                    // to open.
                    _ = viewModel.OpenAiAssistantAsync();
                    e.Handled = true;
                    break;
            }
        }

        private static bool CloseTheFrontPanel(MasterPageViewModel viewModel)
        {
            if (!viewModel.IsSlidingContentOpen && !viewModel.IsSlidingTopContentOpen)
            {
                return false;
            }

            // A single call closes the sliding content, and true tells the caller the Escape was
            // consumed.
            SlidingContentService.Instance.CloseSlidingContent<object>(null);
            return true;
        }

        private void ApplySidebarWidth(bool collapsed)
        {
            var sidebarColumn = ShellGrid.ColumnDefinitions[0];
            // Collapsed, the zero-star width leaves the 58 minimum as the column's width;
            // expanded, the minimum becomes 180 and a saved pixel width, when present, replaces
            // the star width.
            sidebarColumn.MinWidth = collapsed ? 58 : 180;
            sidebarColumn.Width = new GridLength(0, GridUnitType.Star);
            if (!collapsed) RestoreSidebarWidth();
        }
    }
}
