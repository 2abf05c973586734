// Stand-in for Syncfusion.Licensing (the package is not served here). It knows no valid key:
// whatever key is registered, the stand-in stays unlicensed.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
        // No key is valid here, so registering one changes nothing.
    }
}
