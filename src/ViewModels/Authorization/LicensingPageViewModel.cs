/*
 * Drives the licensing page: it asks the injected Cryptlex service for the license and trial state
 * and turns the answers into boolean flags the view binds to. The constructor starts a license
 * check without awaiting it and wires validation of the entered key. Activation, trial start and
 * re-check each call Initialize on the service before any other call, clear the error flags, then
 * set IsClockOutOfSync, IsLicenseNotFound or IsUnknownError on failure. On success, control passes
 * to GoToApplication, which swaps the shared initial window from the license page to the login
 * page.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using CytaVex.Apps.MVVM.Activation;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Logging;

namespace CytaVex.Apps.ViewModels.Authorization;

public class LicensingPageViewModel : ReactiveValidationObject
{
    private readonly InitialWindowViewModel _initialWindowViewModel;
    private readonly ICryptlexService _cryptlexService;

    public LicensingPageViewModel(ICryptlexService cryptlexService,
        InitialWindowViewModel initialWindowViewModel)
    {
        _initialWindowViewModel = initialWindowViewModel;
        _cryptlexService = cryptlexService;

        // The task is discarded rather than awaited; CheckLicense catches exceptions itself and
        // logs them instead of letting them escape.
        _ = CheckLicense();

        // WhenAnyValue emits the current value on subscription, so a null key sets
        // IsLicenseNumberEntered to false right away.
        this.WhenAnyValue(x => x.EnteredLicenseNumber).Subscribe(_ =>
        {
            IsLicenseNumberEntered = !string.IsNullOrEmpty(EnteredLicenseNumber);
        });

        // The key field is invalid only while IsLicenseNotFound is true; ActivateLicense clears
        // that flag at its start, so the error goes away on the next attempt.
        this.ValidationRule(vm => vm.EnteredLicenseNumber,
            this.WhenAnyValue(x => x.IsLicenseNotFound,
                isLicenseNumberNotFound => !isLicenseNumberNotFound),
            "The license number is not found");
    }

    private const int LexStatusOk = 0;

    [Reactive] public bool IsBusy { get; set; }
    [Reactive] public string ExpiryDays { get; set; }
    [Reactive] public bool IsLicenseNumberEntered { get; set; }
    [Reactive] public bool IsTrialGenuine { get; set; }
    [Reactive] public bool IsTrialExpired { get; set; }
    [Reactive] public bool IsExpired { get; set; }
    [Reactive] public bool IsTrialNotStarted { get; set; }
    [Reactive] public string EnteredLicenseNumber { get; set; }
    [Reactive] public bool IsLicenseNotFound { get; set; }
    [Reactive] public bool IsUnknownError { get; set; }
    [Reactive] public bool IsClockOutOfSync { get; set; }
    
    public ReactiveCommand<Unit, Unit> StartFreeTrialCommand =>
        ReactiveCommand.CreateFromTask(StartFreeTrail);

    public ReactiveCommand<Unit, Unit> ActivateLicenseCommand =>
        ReactiveCommand.CreateFromTask(ActivateLicense);

    public ReactiveCommand<Unit, Unit> CheckLicenseCommand =>
        ReactiveCommand.CreateFromTask(CheckLicense);

    public ReactiveCommand<Unit, Unit> GoToApplicationCommand =>
        ReactiveCommand.CreateFromTask(GoToApplication);

    private async Task ActivateLicense()
    {
        IsBusy = true;
        IsUnknownError = false;
        IsLicenseNotFound = false;

        try
        {
            _cryptlexService.Initialize();
            var result = _cryptlexService.ActivateLicense(EnteredLicenseNumber);
            // A nonzero result is not shown as its own code: it becomes either the clock banner or
            // the not-found error.
            if (result == LexStatusOk)
            {
                await GoToApplication();
            }
            else if (!ReportClockOutOfSync())
            {
                IsLicenseNotFound = true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Licensing operation failed");
            // An exception is also checked for clock rollback first, so a rollback shows that
            // banner rather than the generic error.
            if (!ReportClockOutOfSync())
            {
                IsUnknownError = true;
            }
        }

        IsBusy = false;
    }

    /// <summary>
    /// Flags and reports Cryptlex&apos;s clock-rollback detection through the existing banner.
    /// Returns true if it took over the failure display.
    /// </summary>
    private bool ReportClockOutOfSync()
    {
        // When the clock is out of sync, the other two errors are cleared so only the clock banner
        // is visible.
        IsClockOutOfSync = _cryptlexService.IsSystemClockOutOfSync;
        if (!IsClockOutOfSync)
        {
            return false;
        }

        IsUnknownError = false;
        IsLicenseNotFound = false;
        return true;
    }

    private async Task StartFreeTrail()
    {
        IsBusy = true;
        IsUnknownError = false;

        try
        {
            _cryptlexService.Initialize();
            var result = _cryptlexService.ActivateTrial();
            if (result == LexStatusOk)
            {
                await GoToApplication();
            }
            else if (!ReportClockOutOfSync())
            {
                IsUnknownError = true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Licensing operation failed");
            if (!ReportClockOutOfSync())
            {
                IsUnknownError = true;
            }
        }

        IsBusy = false;
    }

    private async Task CheckLicense()
    {
        IsBusy = true;
        IsUnknownError = false;

        try
        {
            CheckLicenseCore();
            // This runs after a successful check too, so the clock flag is refreshed even when
            // nothing failed.
            ReportClockOutOfSync();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Licensing operation failed");
            if (!ReportClockOutOfSync())
            {
                IsUnknownError = true;
            }
        }

        IsBusy = false;
    }

    private void CheckLicenseCore()
    {
        _cryptlexService.Initialize();

        // The checks run in order of priority: expired license, running trial, expired trial, then
        // not started. Each branch sets all four flags, so exactly one of them ends up true.
        if (_cryptlexService.IsExpiredLicense())
        {
            IsExpired = true;
            IsTrialGenuine = false;
            IsTrialExpired = false;
            IsTrialNotStarted = false;
            return;
        }

        var isTrialGenuine = _cryptlexService.IsTrialGenuine();
        if (isTrialGenuine)
        {
            IsTrialGenuine = true;
            IsTrialExpired = false;
            IsTrialNotStarted = false;
            IsExpired = false;
            var expiryDate = _cryptlexService.GetTrialExpiryDate();
            // The subtraction is cast to int before the division, and integer division truncates
            // toward zero. For example, 190000 seconds left gives 190000 / 86400 = 2 days.
            var daysToExpire = (int)((long)expiryDate - DateTimeOffset.Now.ToUnixTimeSeconds()) / (60 * 60 * 24);
            ExpiryDays = daysToExpire.ToString();
        }
        else
        {
            var isTrialExpired = _cryptlexService.IsTrialExpired();
            if (isTrialExpired)
            {
                IsTrialGenuine = false;
                IsTrialNotStarted = false;
                IsTrialExpired = true;
                IsExpired = false;
            }
            else
            {
                IsTrialGenuine = false;
                IsTrialExpired = false;
                IsTrialNotStarted = true;
                IsExpired = false;
            }
        }
    }

    private async Task GoToApplication()
    {
        // The login view model is assigned before IsLoadLogin is set, then IsLoadLicense is turned
        // off to hide this page.
        _initialWindowViewModel.LoginPageVm = (LoginPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(LoginPageViewModel));
        _initialWindowViewModel.IsLoadLogin = true;
        _initialWindowViewModel.IsLoadLicense = false;
    }
}
