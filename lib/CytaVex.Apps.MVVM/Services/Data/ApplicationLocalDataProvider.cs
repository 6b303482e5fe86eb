using System.Collections.Generic;
using CytaVex.Domain;
using CytaVex.Roles;

namespace CytaVex.Apps.MVVM.Services.Data;

/// <summary>The signed-in session: login result, the role in the working company and its permissions.</summary>
public static class ApplicationLocalDataProvider
{
    public static LoginResult? LoginResult { get; set; }

    public static RoleDto? CurrentUserRole { get; set; }

    public static List<string>? Permissions { get; set; }
}
