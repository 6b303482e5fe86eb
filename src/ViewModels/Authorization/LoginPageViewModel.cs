using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CytaVex.Apps.MVVM.Helpers;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.Services;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Apps.Views.Authorization;
using CytaVex.Apps.Views.Home;
using CytaVex.Authorization;
using CytaVex.Authorization.Roles;
using CytaVex.Company;
using CytaVex.Company.Services;
using CytaVex.Realtime;
using CytaVex.Repositories.Authentication.Dto;
using CytaVex.Users;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using DomainLoginResult = CytaVex.Domain.LoginResult;
using DomainLoginStatus = CytaVex.Domain.LoginStatus;

namespace CytaVex.Apps.ViewModels.Authorization;

public class LoginPageViewModel : ReactiveValidationObject
{
    private readonly LoginService _loginService;
    private readonly RoleManager _roleManager;
    /// <summary>
    /// Stays true only while the constructor runs, so the two "required" rules pass when first
    /// checked and an empty form opens without errors. Cleared at the end of the constructor, after
    /// which empty fields fail.
    /// </summary>
    private readonly bool _isOnStart = true;
    [Reactive]
    public string Username { get; set; }
    [Reactive]
    public string Password { get; set; }
    [Reactive]
    public bool RememberMe { get; set; }
    [Reactive]
    public bool IsBusy { get; set; }
    [Reactive]
    public bool IsUsernameNotFound { get; set; }
    [Reactive]
    public bool IsIncorrectPassword { get; set; }
    [Reactive]
    public bool IsUserLockedOutError { get; set; }
    [Reactive]
    public bool IsUnknownError { get; set; }
    public ReactiveCommand<Unit, Unit> LoginCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ForgetPasswordCommand { get; set; }

    // the password the user typed on the attempt in progress, kept for a forced password change
    // (first use / reset) that follows the sign-in. Read it nowhere but the forced change below.
    private static string CurrentAttemptPassword { get; set; } = string.Empty;

    public LoginPageViewModel(LoginService loginService, RoleManager roleManager)
    {
        _loginService = loginService;
        _roleManager = roleManager;

        // IsBusy covers the whole attempt, including the window switch. ReactiveCommand does not
        // run again while an execution is in progress.
        LoginCommand = ReactiveCommand.CreateFromTask(async _ =>
        {
            IsBusy = true;
            await LoginAsync();
            IsBusy = false;
        });

        ForgetPasswordCommand = ReactiveCommand.CreateFromTask(ForgetPasswordAsync);

        this.ValidationRule(vm => vm.Username,
            username => _isOnStart || !string.IsNullOrEmpty(username), "Username is required");

        this.ValidationRule(vm => vm.Password,
            pass => _isOnStart || !string.IsNullOrEmpty(pass), "Password is required");

        // Server outcomes are shown as field errors. Each rule follows its flag, so the message
        // appears and clears together with it.
        this.ValidationRule(vm => vm.Username,
            this.WhenAnyValue(x => x.IsUsernameNotFound, isUsernameNotFound => !isUsernameNotFound),
            "The username is not found");

        this.ValidationRule(vm => vm.Password,
            this.WhenAnyValue(x => x.IsIncorrectPassword, isIncorrect => !isIncorrect),
            "The password is incorrect");

        this.ValidationRule(vm => vm.Password,
            this.WhenAnyValue(x => x.IsUserLockedOutError, isIncorrect => !isIncorrect),
            "User is locked out. Please unlock with the admin");

        // Typing a new username or password clears that field's server error, so it disappears on
        // the next keystroke. The locked-out and unknown flags are not tied to typing and are
        // reset only when a new attempt starts.
        this.WhenAnyValue(vm => vm.Username).Subscribe(_ => IsUsernameNotFound = false);
        this.WhenAnyValue(vm => vm.Password).Subscribe(_ => IsIncorrectPassword = false);

        _isOnStart = false;
    }

    /// <summary>
    /// Silent sign-in from the remembered password: if remember-me is on, the stored Username/Password are
    /// checked with no UI. Returns the login result on success, or <c>null</c> when remember-me is off,
    /// the credentials are gone or they no longer verify, so the caller falls back to the normal login UI.
    /// Unlike the login button it does not open the main window.
    /// </summary>
    public static async Task<DomainLoginResult?> CheckRememberedCredentials()
    {
        // A missing settings manager counts as remember-me off.
        if (AppSettingsManager.Instance?.Settings.RememberMe != true)
            return null;

        var username = AppSettingsManager.Instance?.Settings.Username ?? string.Empty;
        var password = AppSettingsManager.Instance?.Settings.Password ?? string.Empty;
        // Both values must be present. A half-stored pair falls back to the login UI.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return null;

        try
        {
            var loginResult = await LoginHelper.GetLoginResultAsync(
                ApplicationServiceProvider.ResolveService<LoginService>(), username, password);

            // remember the password too, so a forced change reached from this silent sign-in has one
            CurrentAttemptPassword = password;

            // A refused or empty result returns null, and the caller shows the login UI.
            if (loginResult?.Status != DomainLoginStatus.Success)
                return null;

            await LoginHelper.SetUserIntoSessionAsync(loginResult);
            return loginResult;
        }
        catch
        {
            return null; // offline, or the API is down — show the login UI instead
        }
    }

    private async Task AddCredentialsToAppSettings()
    {
        // Skips the settings write when the same credentials are already stored with remember-me
        // on.
        if (AppSettingsManager.Instance!.Settings.Username == Username &&
            AppSettingsManager.Instance!.Settings.Password == Password &&
            AppSettingsManager.Instance!.Settings.RememberMe == true) return;

        AppSettingsManager.Instance!.Settings.RememberMe = true;
        AppSettingsManager.Instance!.Settings.Username = Username;
        AppSettingsManager.Instance!.Settings.Password = Password;

        await AppSettingsManager.Instance!.SaveSettings();
    }

    private async Task RemoveCredentialsFromAppSettings()
    {
        // Skips the write when nothing is stored already.
        if (AppSettingsManager.Instance!.Settings.RememberMe == false &&
            string.IsNullOrEmpty(AppSettingsManager.Instance!.Settings.Username) &&
            string.IsNullOrEmpty(AppSettingsManager.Instance!.Settings.Password)) return;

        AppSettingsManager.Instance!.Settings.RememberMe = false;
        AppSettingsManager.Instance!.Settings.Username = string.Empty;
        AppSettingsManager.Instance!.Settings.Password = string.Empty;

        await AppSettingsManager.Instance!.SaveSettings();
    }

    private async Task LoginAsync()
    {
        // These two flags are not cleared by typing, so they are reset at the start of each
        // attempt.
        IsUnknownError = false;
        IsUserLockedOutError = false;
        // With a field empty nothing is sent, and the "required" rules show the message.
        if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
        {
            // only the login call can come up empty or throw (a network or unexpected server failure),
            // so it alone can leave loginResult null. Wrap it, and keep everything that reads license /
            // claims / session state out — those must never be reported as a network error.
            DomainLoginResult? loginResult;
            try
            {
                // CurrentAttemptPassword is set only once the call returns. A thrown call leaves
                // the previous value.
                loginResult = await LoginHelper.GetLoginResultAsync(_loginService, Username, Password);

                // keep the password: if this user then must change it, the forced change needs the current one
                CurrentAttemptPassword = Password;
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Login failed for {User}", Username);
                IsUnknownError = true; // generic copy: a failed request may still have signed the user in
                return;
            }

            if (loginResult == null)
            {
                // the request completed without an exception yet produced no result — distinct
                // from a network failure. Log it so this case stops being conflated with the catch above.
                AppLog.Error("Login returned no result for {User}", Username);
                IsUnknownError = true;
                return;
            }

            // Surface why the request failed instead of only reporting a network error
            if (loginResult.Status != DomainLoginStatus.Success)
            {
                AppLog.Warning("Login refused for {User}: {Status}", Username, loginResult.Status);
                // Each status raises a flag that a validation rule shows on the matching field.
                // Statuses not listed fall back to the generic error.
                switch (loginResult.Status)
                {
                    case DomainLoginStatus.UnknownExternalLogin:
                        IsUsernameNotFound = true;
                        break;
                    case DomainLoginStatus.InvalidPassword:
                        IsIncorrectPassword = true;
                        break;
                    case DomainLoginStatus.LockedOut:
                        IsUserLockedOutError = true;
                        break;
                    default:
                        IsUnknownError = true;
                        break;
                }
                return;
            }

            // The session is set before remember-me is saved. A refused attempt returns earlier,
            // so it never overwrites the stored credentials.
            await LoginHelper.SetUserIntoSessionAsync(loginResult);

            if (RememberMe) await AddCredentialsToAppSettings();
            else await RemoveCredentialsFromAppSettings();

            // Resolving the user's company, role and permissions opens the session; that must not read
            // as a failed sign-in — the credentials were already accepted above.
            try
            {
                await LoadMasterPage(loginResult);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Signed in but the main window could not load");
                IsUnknownError = true;
            }
        }
    }

    /// <summary>
    /// First use or a reset password: this user must choose their own. Returns true once they have.
    /// False is a deliberate bounce, and not an error: the sign-in is simply abandoned at the visible,
    /// cancellable prompt.
    /// </summary>
    private static async Task<bool> EnsurePasswordChangedAsync(DomainLoginResult loginResult)
    {
        var user = loginResult?.User;
        if (user == null || !user.MustChangePassword)
            return true;

        // Without a desktop lifetime there is nowhere to show the prompt, so the sign-in is
        // abandoned rather than continued on the old password.
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime desktop)
            return false;

        // The context carries the password typed on this attempt, so the user is not asked for the
        // current one again.
        var vm = (ForcedPasswordChangeViewModel)ApplicationServiceProvider.CreateInstance(
            typeof(ForcedPasswordChangeViewModel),
            new ForcedPasswordChangeContext(user.Id, user.UserName ?? string.Empty,
                CurrentAttemptPassword));

        var window = new ForcedPasswordChangeWindow { DataContext = vm };

        // host the dialog on the current main window; without one, show it and wait until it closes
        var host = desktop.MainWindow;
        // ShowDialog needs an owner window. Without one, the window is shown modeless and its
        // Closed event is awaited instead, so both paths return only after the dialog is gone.
        if (host != null)
        {
            await window.ShowDialog(host);
        }
        else
        {
            window.Show();
            var closed = new TaskCompletionSource();
            // TrySetResult ignores a second completion, so a repeated Closed event cannot throw.
            window.Closed += (_, _) => closed.TrySetResult();
            await closed.Task;
        }

        // Succeeded is read after the window has closed. A dismissed dialog leaves it false, and
        // the sign-in stops.
        if (!vm.Succeeded)
            AppLog.Warning("Sign-in abandoned at the first-use password change for {User}", user.UserName);

        return vm.Succeeded;
    }

    /// <summary>
    /// After a successful authentication: resolve the user's company, then their role and permissions,
    /// then store the login result + the company + its user-membership and switch to MasterPage.
    /// </summary>
    public static async Task LoadMasterPage(DomainLoginResult loginResult)
    {
        // first use or a reset password: settle it before anything opens session state on the old one
        if (!await EnsurePasswordChangedAsync(loginResult))
            return;

        // the screens read the session's data, so store this login result before anything reads it
        ApplicationLocalDataProvider.LoginResult = loginResult;

        // No user in the result gives 0, which matches no company, so the throw below follows.
        var userId = loginResult?.User?.Id ?? 0;
        var usersCompanies = await ApplicationServiceProvider.ResolveService<ICompanyService>()
            .GetAllCompaniesByUserIdAsync(userId);

        // Prefer an explicitly remembered default; otherwise the user's first company (no picker anymore).
        var defaultCompanyId = AppSettingsManager.Instance?.Settings.DefaultCompanyId;
        // The remembered default is used only if it is still among this user's companies. For
        // example, a default of 7 with companies [3, 5] picks 3. The stored default is written
        // only when none exists, so here it stays 7.
        var usersCompany = usersCompanies.FirstOrDefault(x => defaultCompanyId != null && x.Id == defaultCompanyId)
                           ?? usersCompanies.FirstOrDefault();
        // LoginAsync turns this and the other throws below into the generic error. The credentials
        // have already been accepted by then.
        if (usersCompany == null)
            throw new Exception("No company found for the user.");

        // The working company is set before any company-scoped lookup that follows.
        ApplicationServiceProvider.ResolveService<ICompanyContextService>()
            .SetCurrentCompanyId(usersCompany.Id);

        // adopt the working company's currency for the displays
        CompanyCurrency.Adopt(usersCompany);

        // remember the chosen default for the next login (and seed it with the auto-pick)
        if (defaultCompanyId == null)
        {
            AppSettingsManager.Instance!.Settings.DefaultCompanyId = usersCompany.Id;
            await AppSettingsManager.Instance!.SaveSettings();
        }

        var usersCompanyUser = (await ApplicationServiceProvider.ResolveService<ICompanyService>()
                .GetCompanyUsersByCompanyId(usersCompany.Id))
            .FirstOrDefault(s => s.UserId == userId);

        if (usersCompanyUser == null)
            throw new Exception("The user is not associated with the company.");

        // A membership without a role stops the sign-in rather than opening a session with no
        // permissions.
        var roleId = usersCompanyUser.RoleId
                     ?? throw new Exception("The user has no role assigned in the company.");

        var roleDto =
            await ApplicationServiceProvider.ResolveService<CytaVex.Roles.IRoleAppService>().GetAsync(roleId) ??
            throw new Exception("Role not found for the user in the company.");

        // Role and permissions are stored before the window swap below, because MasterPage reads
        // them.
        ApplicationLocalDataProvider.CurrentUserRole = roleDto;

        // the role's permission set is its own lookup
        var permissions = await ApplicationServiceProvider.ResolveService<IUserAppService>()
            .GetPermissionsByRoleId(new GetUserPermissionsInputDto
            {
                UserId = loginResult?.User.Id,
                RoleId = roleDto.Id
            });

        ApplicationLocalDataProvider.Permissions = permissions;

        // swap the main window to MasterPage only after the session is complete
        // (login result + company + role + permissions are all stored). Keep this after the storing above.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Captured before MainWindow is replaced. It may be the login window or an earlier
            // MasterPage when the user signs in again.
            var previousWindow = desktop.MainWindow;
            var masterPage = new MasterPage
            {
                DataContext = ApplicationServiceProvider.CreateInstance(typeof(MasterPageViewModel))
            };
            // The new window becomes MainWindow before the old one is closed, so the window being
            // closed is no longer the main window at that point.
            desktop.MainWindow = masterPage;
            masterPage.Show();

            // start the auto-backup scheduler now that a session is open
            AutoBackupScheduler.Start();

            // open the app's realtime channel now that the session is established (notifications + presence)
            ApplicationServiceProvider.ResolveService<CytaVex.Realtime.IRealtimeBus>().StartAsync(
                userId,
                loginResult?.User?.Name ?? loginResult?.User?.UserName ?? string.Empty,
                usersCompany.Id);

            // closing the previous MasterPage below must not exit the app, and its pollers must stop
            if (previousWindow is MasterPage previousMasterPage)
            {
                // The old MasterPage is detached and its pollers stopped before it closes.
                // Otherwise closing it would run its own exit-on-close handling.
                previousMasterPage.IsAppExitOnClose = false;
                (previousMasterPage.DataContext as MasterPageViewModel)?.Deactivate();
            }

            previousWindow?.Close();
        }
    }

    /// <summary>
    /// Turns remember-me off and clears the typed password. Clearing the password also clears
    /// IsIncorrectPassword through the subscription on Password.
    /// </summary>
    private async Task ForgetPasswordAsync()
    {
        RememberMe = false;
        Password = string.Empty;
        await RemoveCredentialsFromAppSettings();
    }
}
