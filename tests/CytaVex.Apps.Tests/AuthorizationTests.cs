/*
 * Drives the sign-in flow end to end on a headless UI. Every test but the password policy theory
 * begins with TestSession.Start, then works the licensing page, the login page view model or
 * TestSession.SignIn. Each then checks the windows the lifetime holds, the session data in
 * ApplicationLocalDataProvider and the settings AppSettingsManager keeps. A private fake of the
 * licence service lets one theory set every answer the licensing page reads. Tests poll with
 * TestSession.Until wherever a sign-in, a remembered sign-in or a backup ends after the command
 * returns. Refusals are read as validation messages through INotifyDataErrorInfo, so the text
 * bound to a field is checked as well as the flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using CytaVex.Apps.MVVM.Activation;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.Services;
using CytaVex.Apps.ViewModels;
using CytaVex.Apps.ViewModels.Authorization;
using CytaVex.Apps.Views;
using CytaVex.Apps.Views.Authorization;
using CytaVex.Apps.Views.Home;
using CytaVex.Authorization;
using CytaVex.Company;
using CytaVex.Domain;
using CytaVex.Realtime;
using Xunit;

namespace CytaVex.Apps.Tests;

public class AuthorizationTests
{
    /// <summary>
    /// Reads the messages that a view model's validation rules hold for one named property, as
    /// strings.
    /// </summary>
    private static IEnumerable<string> Errors(INotifyDataErrorInfo vm, string property) => vm.GetErrors(property).Cast<string>();

    /// <summary>The remembered sign-in as the next start of the program reads it from the settings file.</summary>
    private static (bool, string?, string?) Remembered()
    {
        // Reloads from the file the manager already uses, so unsaved in-memory changes cannot make
        // the tuple look right.
        AppSettingsManager.UsePath(AppSettingsManager.Instance.FilePath);
        var saved = AppSettingsManager.Instance.Settings;
        return (saved.RememberMe, saved.Username, saved.Password);
    }

    [AvaloniaFact]
    public async Task LicensingPageWithTheShippedStandInRefusesKeyAndTrial()
    {
        // Nothing signs in here; only the licensing step of the start window is driven.
        TestSession.Start();
        var start = new InitialWindowViewModel();
        var licensing = start.LicensingPageVm!;
        // Before any action, the page shows the trial as not started and no number as entered.
        Assert.True(licensing.IsTrialNotStarted);
        Assert.False(licensing.IsLicenseNumberEntered);

        licensing.EnteredLicenseNumber = "ABCD-1234-EFGH";
        Assert.True(licensing.IsLicenseNumberEntered);
        // The licence service the program ships with finds no licence for the number, and the
        // refusal shows both as a flag and as a message on the number field.
        await licensing.ActivateLicenseCommand.Execute();
        Assert.True(licensing.IsLicenseNotFound);
        Assert.Equal(["The license number is not found"], Errors(licensing, nameof(licensing.EnteredLicenseNumber)));

        // Starting a trial fails as an unknown error, and neither failure moves the start window
        // on to the login step.
        await licensing.StartFreeTrialCommand.Execute();
        Assert.True(licensing.IsUnknownError);
        Assert.True(start.IsLoadLicense);
        Assert.False(start.IsLoadLogin);
    }

    /// <summary>
    /// Fake licence service: each public field sets one answer the licensing page reads, and Throws
    /// makes Initialize fail so the page's error path runs.
    /// </summary>
    private sealed class Licence : ICryptlexService
    {
        public bool Expired, Trial, TrialExpired, Clock, Throws;
        public void Initialize() { if (Throws) throw new InvalidOperationException("licence server unreachable"); }
        public int ActivateLicense(string licenseKey) => 1;
        public int ActivateTrial() => 1;
        public bool IsExpiredLicense() => Expired;
        public bool IsTrialGenuine() => Trial;
        public bool IsTrialExpired() => TrialExpired;
        /// <summary>
        /// Expiry is three days and five hours ahead, in Unix seconds. The theory expects
        /// ExpiryDays "3", so the page shows whole days, and the five hours keep the count off a
        /// day boundary while the test runs.
        /// </summary>
        public uint GetTrialExpiryDate() => (uint)DateTimeOffset.Now.AddDays(3).AddHours(5).ToUnixTimeSeconds();
        public bool IsSystemClockOutOfSync => Clock;
    }

    /// <summary>
    /// Each row names the flags expected on, in the order of the flags array below. In the first
    /// row an expired licence wins over a genuine trial. In the fourth, the clock banner shows
    /// beside the not-started state. In the last, the clock is out of sync and Initialize throws,
    /// yet only the banner shows: no unknown error and no trial state.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(true, true, false, false, false, "IsExpired", null)]
    [InlineData(false, true, false, false, false, "IsTrialGenuine", "3")]
    [InlineData(false, false, true, false, false, "IsTrialExpired", null)]
    [InlineData(false, false, false, true, false, "IsTrialNotStarted,IsClockOutOfSync", null)]
    [InlineData(false, false, false, false, true, "IsUnknownError", null)]
    [InlineData(false, false, false, true, true, "IsClockOutOfSync", null)]
    public void LicenceCheckShowsOneStateAndTheClockBanner(bool expired, bool trial, bool trialExpired, bool clock,
        bool throws, string shown, string? expiryDays)
    {
        TestSession.Start();
        var licence = new Licence { Expired = expired, Trial = trial, TrialExpired = trialExpired, Clock = clock, Throws = throws };
        // The check runs during construction: the flags are read right after the constructor
        // without waiting, and IsBusy must already be false.
        var vm = new LicensingPageViewModel(licence, new InitialWindowViewModel());

        var flags = new[] { "IsExpired", "IsTrialGenuine", "IsTrialExpired", "IsTrialNotStarted", "IsClockOutOfSync", "IsUnknownError" };
        // Joining every true flag in array order checks, in one string, both which flags are on
        // and that all the others are off.
        Assert.Equal(shown, string.Join(",", flags.Where(flag => (bool)typeof(LicensingPageViewModel).GetProperty(flag)!.GetValue(vm)!)));
        Assert.Equal(expiryDays, vm.ExpiryDays);
        Assert.False(vm.IsBusy);
    }

    [AvaloniaFact]
    public async Task SignInOpensTheShellWithTheWholeSession()
    {
        var lifetime = TestSession.Start();
        // A blank company is adopted first, so the EUR check below can only pass if sign-in adopts
        // the user's company.
        CompanyCurrency.Adopt(new CompanyDto());
        await TestSession.SignIn("admin", "Admin#2026");

        var shell = Assert.IsType<MasterPage>(lifetime.MainWindow);
        // The shell must be the only window, so the start window has closed.
        Assert.Equal([shell], lifetime.Windows);
        Assert.Equal("admin", ApplicationLocalDataProvider.LoginResult?.User?.UserName);
        Assert.Equal("Administrator", ApplicationLocalDataProvider.CurrentUserRole?.Name);
        Assert.Contains("Pages.Devices", ApplicationLocalDataProvider.Permissions!);
        Assert.Equal("EUR", CompanyCurrency.Code);
        // Sign-in saves the company it used, company 1 here, as the default for the next sign-in.
        Assert.Equal(1, AppSettingsManager.Instance.Settings.DefaultCompanyId);
        Assert.NotEmpty(ApplicationServiceProvider.ResolveService<IRealtimeBus>().Notifications);
        // The scheduler keeps one timer for the process, so only the first sign-in of a run creates it: it must
        // exist after any sign-in, and its first backup lands beside the settings, where every test keeps them.
        Assert.NotNull(typeof(AutoBackupScheduler).GetField("_timer",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null));
        // Until polls because the first backup is written after sign-in returns.
        var backups = Path.Combine(Path.GetDirectoryName(AppSettingsManager.Instance.FilePath)!, "backups");
        Assert.True(await TestSession.Until(() => Directory.Exists(backups)));
    }

    /// <summary>
    /// Company 2 is one the admin belongs to, with CHF and the Viewer role there. The admin does
    /// not belong to company 99, so sign-in passes it over for the EUR company and the
    /// Administrator role, as in the test above.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(2L, "CHF", "Viewer")]
    [InlineData(99L, "EUR", "Administrator")]
    public async Task SignInPrefersTheRememberedCompanyWhenTheUserBelongsToIt(long company, string currency, string role)
    {
        TestSession.Start();
        AppSettingsManager.Instance.Settings.DefaultCompanyId = company;
        await TestSession.SignIn("admin", "Admin#2026");

        Assert.Equal(currency, CompanyCurrency.Code);
        Assert.Equal(role, ApplicationLocalDataProvider.CurrentUserRole?.Name);
    }

    [AvaloniaFact]
    public async Task RefusedSignInsSayWhyAndOpenNoShell()
    {
        var lifetime = TestSession.Start();
        var login = TestSession.ShowLoginWindow().LoginPageVm!;
        // Records every property-changed name, so the test can see that the refusal flags are
        // announced and not only set.
        var changed = new List<string?>();
        login.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        login.Username = "admin";
        login.Password = "wrong-password";
        await login.LoginCommand.Execute();
        Assert.True(login.IsIncorrectPassword);
        Assert.Contains(nameof(login.IsIncorrectPassword), changed);
        Assert.Equal(["The password is incorrect"], Errors(login, nameof(login.Password)));

        // Only the user name changes; the wrong password stays.
        login.Username = "nobody";
        await login.LoginCommand.Execute();
        Assert.True(login.IsUsernameNotFound);
        Assert.Equal(["The username is not found"], Errors(login, nameof(login.Username)));

        // Editing the user name clears the not-found state at once, before any new sign-in.
        login.Username = "viewer";
        Assert.False(login.IsUsernameNotFound);
        // Three wrong passwords, then the right one: once the account is locked out, even the
        // right password is refused.
        foreach (var wrong in new[] { "wrong-1", "wrong-2", "wrong-3", "Viewer#2026" })
        {
            login.Password = wrong;
            await login.LoginCommand.Execute();
        }
        Assert.True(login.IsUserLockedOutError);
        Assert.Equal(["User is locked out. Please unlock with the admin"], Errors(login, nameof(login.Password)));

        // This user's right password still ends without a shell and is reported as an unknown
        // error. The lockout flag from the other user does not carry over.
        login.Username = "loner";
        login.Password = "Loner#2026";
        await login.LoginCommand.Execute();
        Assert.True(login.IsUnknownError);
        Assert.False(login.IsUserLockedOutError);
        Assert.IsType<InitialWindow>(lifetime.MainWindow);

        // Clearing both fields raises the required messages without running the command, because
        // the rules watch the properties themselves.
        login.Username = "";
        login.Password = "";
        Assert.Equal(["Username is required"], Errors(login, nameof(login.Username)));
        Assert.Equal(["Password is required"], Errors(login, nameof(login.Password)));
    }

    [AvaloniaFact]
    public async Task RememberMeSignsInSilentlyOnTheNextStartUntilTurnedOffOrForgotten()
    {
        var lifetime = TestSession.Start();
        // Signing in with RememberMe on writes the user name and password to the settings file.
        var login = await TestSession.SignIn("admin", "Admin#2026", rememberMe: true);
        Assert.Equal((true, "admin", "Admin#2026"), Remembered());

        // Clearing the session and showing the login window again acts as the next start: the
        // remembered sign-in runs by itself and opens the shell.
        ApplicationLocalDataProvider.LoginResult = null;
        TestSession.ShowLoginWindow();
        Assert.True(await TestSession.Until(() => lifetime.MainWindow is MasterPage));
        Assert.Equal("admin", ApplicationLocalDataProvider.LoginResult?.User?.UserName);

        // Signing in again with RememberMe off blanks the saved user name and password, not just
        // the flag.
        login.RememberMe = false;
        await login.LoginCommand.Execute();
        Assert.Equal((false, "", ""), Remembered());

        login.RememberMe = true;
        await login.LoginCommand.Execute();
        // After a remembered sign-in, forgetting the password turns RememberMe off and clears both
        // the field and the saved copy.
        await login.ForgetPasswordCommand.Execute();
        Assert.False(login.RememberMe);
        Assert.Equal("", login.Password);
        Assert.Equal((false, "", ""), Remembered());
    }

    /// <summary>
    /// The rows are: nothing remembered, a remembered empty password, a stale password, and a user
    /// whose valid sign-in cannot open the shell. In each, the window must stay on the login step.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(false, "admin", "Admin#2026")]
    [InlineData(true, "admin", "")]
    [InlineData(true, "admin", "stale-password")]
    [InlineData(true, "loner", "Loner#2026")]
    public async Task RememberedSignInThatCannotCompleteLeavesTheLoginPage(bool rememberMe, string user, string password)
    {
        var lifetime = TestSession.Start();
        var settings = AppSettingsManager.Instance.Settings;
        (settings.RememberMe, settings.Username, settings.Password) = (rememberMe, user, password);

        var start = TestSession.ShowLoginWindow();
        // The condition is never true, so this waits the full 300 in which a remembered sign-in
        // must not complete; the result is ignored.
        await TestSession.Until(() => false, 300);

        Assert.IsType<InitialWindow>(lifetime.MainWindow);
        Assert.True(start.IsLoadLogin);
        // Any LoginResult left behind must be a successful one, as the loner row can leave; a
        // failed result must not stay as the session.
        Assert.True(ApplicationLocalDataProvider.LoginResult is null or { Status: LoginStatus.Success });
    }

    [AvaloniaFact]
    public async Task FirstSignInMustChooseAValidNewPasswordOrIsAbandoned()
    {
        var lifetime = TestSession.Start();
        var login = TestSession.ShowLoginWindow().LoginPageVm!;
        // This account must choose a new password at its first sign-in, so the sign-in waits on a
        // dialog.
        login.Username = "newuser";
        login.Password = "Welcome#2026";

        // Waits until the dialog opens or the sign-in has already ended, so a sign-in that never
        // shows the dialog fails on Single instead of hanging.
        async Task<ForcedPasswordChangeWindow> OpenDialog(Task signIn)
        {
            Assert.True(await TestSession.Until(() => lifetime.Windows.OfType<ForcedPasswordChangeWindow>().Any() || signIn.IsCompleted));
            return lifetime.Windows.OfType<ForcedPasswordChangeWindow>().Single();
        }

        // Started as a task and not awaited, because the command only completes once the dialog is
        // dealt with.
        var abandoned = login.LoginCommand.Execute().ToTask();
        (await OpenDialog(abandoned)).Close();
        // Closing the dialog abandons the sign-in: the command ends and the start window stays.
        Assert.True(await TestSession.Until(() => abandoned.IsCompleted));
        Assert.IsType<InitialWindow>(lifetime.MainWindow);

        var signIn = login.LoginCommand.Execute().ToTask();
        var dialog = await OpenDialog(signIn);
        var change = (ForcedPasswordChangeViewModel)dialog.DataContext!;
        // Two refused choices: a mismatch, and a matching 7-character password that falls short of
        // the 8-character minimum. Each leaves the dialog open with its own message.
        foreach (var (entered, confirmed, error) in new[]
                 {
                     ("Better#2027", "Better#2028", "The passwords do not match."),
                     ("Short#1", "Short#1", "The password must be at least 8 characters long."),
                 })
        {
            (change.NewPassword, change.ConfirmPassword) = (entered, confirmed);
            await change.ChangeCommand.Execute(dialog);
            Assert.Equal(error, change.Error);
            Assert.True(change.HasError);
            Assert.Contains(dialog, lifetime.Windows);
        }

        change.NewPassword = change.ConfirmPassword = "Better#2027";
        await change.ChangeCommand.Execute(dialog);
        Assert.True(await TestSession.Until(() => signIn.IsCompleted));
        Assert.DoesNotContain(dialog, lifetime.Windows);
        Assert.IsType<MasterPage>(lifetime.MainWindow);

        // Checks the stored account through the login service directly: the new password works,
        // the change flag is cleared and the old password is refused.
        var logins = ApplicationServiceProvider.ResolveService<LoginService>();
        var fresh = await logins.LoginAsync("newuser", "Better#2027");
        Assert.Equal(LoginStatus.Success, fresh.Status);
        Assert.False(fresh.User!.MustChangePassword);
        Assert.Equal(LoginStatus.InvalidPassword, (await logins.LoginAsync("newuser", "Welcome#2026")).Status);
    }

    /// <summary>
    /// Rows: "Ab#1" has 4 characters and is too short; "2026#2027" has 9 characters but no letter;
    /// "Better#Pass" has 11 characters but no digit. "My-NewUser-1" contains the user name newuser,
    /// ignoring case, and is refused unless allowUserName is set.
    /// </summary>
    [Theory]
    [InlineData(null, false, PasswordVerdict.Empty)]
    [InlineData("Ab#1", false, PasswordVerdict.TooShort)]
    [InlineData("2026#2027", false, PasswordVerdict.MissingLetter)]
    [InlineData("Better#Pass", false, PasswordVerdict.MissingDigit)]
    [InlineData("My-NewUser-1", false, PasswordVerdict.ContainsUserName)]
    [InlineData("My-NewUser-1", true, PasswordVerdict.Ok)]
    public void PasswordPolicyNamesTheFirstBrokenRuleWithItsOwnMessage(string? password, bool allowUserName, PasswordVerdict verdict)
    {
        Assert.Equal(verdict, PasswordPolicy.Check(password, "newuser", allowUserName));
        var key = PasswordPolicy.MessageKey(verdict);
        // Each verdict, Ok included, must have its own localized message, since the lookup has to
        // give text other than the key.
        Assert.NotEqual(key, LanguageLocalizer.Instance[key]);
    }

    [AvaloniaFact]
    public async Task SignOutShowsTheLoginPageWithoutSigningInAgain()
    {
        var lifetime = TestSession.Start();
        // RememberMe is on, so the test also shows that signing out does not start the remembered
        // sign-in.
        await TestSession.SignIn("admin", "Admin#2026", rememberMe: true);
        var shell = lifetime.MainWindow!;

        // Navigating the shell to the login page is how a user signs out.
        await TestSession.Shell.NavigateToPageAsync(typeof(LoginPageViewModel));

        Assert.DoesNotContain(shell, lifetime.Windows);
        var start = Assert.IsType<InitialWindow>(lifetime.MainWindow);
        Assert.True(((InitialWindowViewModel)start.DataContext!).IsLoadLogin);
        // Waits the full 300, then checks that the same start window is still main, so no
        // remembered sign-in reopened the shell.
        await TestSession.Until(() => false, 300);
        Assert.Same(start, lifetime.MainWindow);
        Assert.Null(ApplicationLocalDataProvider.LoginResult);
        // Sign-out clears the session and the realtime notifications that sign-in filled.
        Assert.Empty(ApplicationServiceProvider.ResolveService<IRealtimeBus>().Notifications);
    }
}
