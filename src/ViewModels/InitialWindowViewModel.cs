using System;
using System.Reactive.Linq;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.ViewModels.Authorization;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels;

/// <summary>
/// The start window: the licensing page first, then the login page. When the login page first
/// shows, a remembered sign-in opens the main window without asking; not after a sign-out.
/// </summary>
public class InitialWindowViewModel : ViewModelBase
{
    public InitialWindowViewModel(bool signedOut = false)
    {
        if (signedOut)
        {
            LoginPageVm = (LoginPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(LoginPageViewModel));
            IsLoadLogin = true;
            return;
        }

        this.WhenAnyValue(x => x.IsLoadLogin).Where(shown => shown).Take(1).Subscribe(async _ =>
        {
            var loginResult = await LoginPageViewModel.CheckRememberedCredentials();
            try
            {
                if (loginResult != null)
                    await LoginPageViewModel.LoadMasterPage(loginResult);
            }
            catch (Exception ex)
            {
                // the login page stays, as after a failed sign-in
                AppLog.Error(ex, "Remembered sign-in could not open the main window");
            }
        });
        IsLoadLicense = true;
        LicensingPageVm = (LicensingPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(LicensingPageViewModel), this);
    }

    [Reactive] public LicensingPageViewModel? LicensingPageVm { get; set; }
    [Reactive] public LoginPageViewModel? LoginPageVm { get; set; }
    [Reactive] public bool IsLoadLicense { get; set; }
    [Reactive] public bool IsLoadLogin { get; set; }
}
