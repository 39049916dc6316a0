using LockBox;

namespace AppLicensing;

internal static partial class LicenseManager
{
    /// <summary>
    /// The status is AppLicenseManager's: one licence loader for the whole program.
    /// </summary>
    private static LicenseStatus ComputeStatus()
    {
        var status = AppLicenseManager.Refresh();
        return new LicenseStatus(status.Edition, status.DeviceId, status.LicensePath, status.Payload, status.Error);
    }
}
