namespace CytaVex.Apps.MVVM.Activation;

/// <summary>The licence and trial state; status 0 is success.</summary>
public interface ICryptlexService
{
    void Initialize();
    int ActivateLicense(string licenseKey);
    int ActivateTrial();
    bool IsExpiredLicense();
    bool IsTrialGenuine();
    bool IsTrialExpired();
    uint GetTrialExpiryDate();
    bool IsSystemClockOutOfSync { get; }
}
