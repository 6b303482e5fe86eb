using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.ViewModels.Authorization;
using Xunit;

namespace CytaVex.Apps.Tests;

public class LoginTests
{
    private static LoginPageViewModel NewLoginPage() =>
        (LoginPageViewModel)ApplicationServiceProvider.CreateInstance(typeof(LoginPageViewModel));

    [AvaloniaFact]
    public async Task WrongPasswordRaisesTheIncorrectPasswordFlag()
    {
        TestSession.Start();
        var vm = NewLoginPage();
        var changed = new System.Collections.Generic.List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.Username = "admin";
        vm.Password = "wrong-password";
        await vm.LoginCommand.Execute();

        Assert.True(vm.IsIncorrectPassword);
        Assert.Contains(nameof(vm.IsIncorrectPassword), changed);
        Assert.Contains("The password is incorrect", ((INotifyDataErrorInfo)vm).GetErrors(nameof(vm.Password)).Cast<string>());
    }
}
