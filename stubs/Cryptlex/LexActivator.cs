// Stand-in for the Cryptlex SDK that ALWAYS REFUSES: no licence server here; no key, setting, date or env var passes it.
using static Cryptlex.LexStatusCodes;

namespace Cryptlex;

public static class LexStatusCodes
{
    public const int LA_OK = 0, LA_FAIL = 1, LA_EXPIRED = 20, LA_TRIAL_EXPIRED = 25, LA_E_PRODUCT_ID = 43, LA_E_TIME = 49, LA_E_LICENSE_KEY = 54;
}

public static class LexActivator
{
    public static int SetProductId(string productId) => string.IsNullOrEmpty(productId) ? LA_E_PRODUCT_ID : LA_OK;
    public static int SetLicenseKey(string key) => string.IsNullOrEmpty(key) ? LA_E_LICENSE_KEY : LA_OK;
    public static int ActivateLicense() => LA_E_LICENSE_KEY;
    public static int ActivateTrial() => LA_FAIL;
    public static int IsLicenseGenuine() => LA_FAIL;
    public static int IsTrialGenuine() => LA_FAIL;
    public static int GetTrialExpiryDate(out uint expiryDate) { expiryDate = 0; return LA_FAIL; }
}
