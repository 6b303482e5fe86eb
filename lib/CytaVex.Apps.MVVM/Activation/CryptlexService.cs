using Cryptlex;

namespace CytaVex.Apps.MVVM.Activation;

/// <summary>The licence checks over Cryptlex's LexActivator.</summary>
public sealed class CryptlexService : ICryptlexService
{
    private readonly string _productId;

    public CryptlexService(string productId) => _productId = productId;

    public void Initialize() => LexActivator.SetProductId(_productId);

    public int ActivateLicense(string licenseKey)
    {
        var status = LexActivator.SetLicenseKey(licenseKey ?? string.Empty);
        return status == LexStatusCodes.LA_OK ? LexActivator.ActivateLicense() : status;
    }

    public int ActivateTrial() => LexActivator.ActivateTrial();

    public bool IsExpiredLicense() => LexActivator.IsLicenseGenuine() == LexStatusCodes.LA_EXPIRED;

    public bool IsTrialGenuine() => LexActivator.IsTrialGenuine() == LexStatusCodes.LA_OK;

    public bool IsTrialExpired() => LexActivator.IsTrialGenuine() == LexStatusCodes.LA_TRIAL_EXPIRED;

    public uint GetTrialExpiryDate()
    {
        LexActivator.GetTrialExpiryDate(out var expiryDate);
        return expiryDate;
    }

    public bool IsSystemClockOutOfSync => LexActivator.IsLicenseGenuine() == LexStatusCodes.LA_E_TIME;
}
