using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Authorization;
using CytaVex.Domain;

namespace CytaVex.Apps.MVVM.Helpers;

public static class LoginHelper
{
    public static Task<LoginResult> GetLoginResultAsync(LoginService loginService, string userName, string password) =>
        loginService.LoginAsync(userName, password);

    /// <summary>Opens the session of a signed-in user.</summary>
    public static Task SetUserIntoSessionAsync(LoginResult loginResult)
    {
        ApplicationLocalDataProvider.LoginResult = loginResult;
        return Task.CompletedTask;
    }
}
