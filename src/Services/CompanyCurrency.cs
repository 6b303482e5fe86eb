using CytaVex.Company;

namespace CytaVex.Apps.Services;

/// <summary>The working company's currency, for the displays that show amounts.</summary>
public static class CompanyCurrency
{
    public static string Code { get; private set; } = string.Empty;

    public static void Adopt(CompanyDto company) => Code = company.Currency;
}
