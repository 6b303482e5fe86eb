using System;
using System.Linq;

namespace CytaVex.Apps.ViewModels.Authorization;

public enum PasswordVerdict
{
    Ok,
    Empty,
    TooShort,
    MissingLetter,
    MissingDigit,
    ContainsUserName
}

/// <summary>The rules a chosen password must meet; each broken rule has its own message key.</summary>
public static class PasswordPolicy
{
    public const int MinLength = 8;

    /// <summary>The first rule <paramref name="password"/> breaks, or Ok. Unless
    /// <paramref name="allowUserName"/>, the password may not contain the user name.</summary>
    public static PasswordVerdict Check(string? password, string userName, bool allowUserName)
    {
        if (string.IsNullOrEmpty(password)) return PasswordVerdict.Empty;
        if (password.Length < MinLength) return PasswordVerdict.TooShort;
        if (!password.Any(char.IsLetter)) return PasswordVerdict.MissingLetter;
        if (!password.Any(char.IsDigit)) return PasswordVerdict.MissingDigit;
        if (!allowUserName && !string.IsNullOrEmpty(userName) &&
            password.Contains(userName, StringComparison.OrdinalIgnoreCase))
            return PasswordVerdict.ContainsUserName;
        return PasswordVerdict.Ok;
    }

    public static string MessageKey(PasswordVerdict verdict) => "Password" + verdict;
}
