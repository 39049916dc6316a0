/*
 * Maps license editions to display names, runs the command-line entry point by blocking on
 * CliRunner.RunAsync, and keeps one cached license status that every LicenseManager property reads
 * from.
 */
using LockBox;
using LockBox.Licensing;

namespace AppLicensing;

internal static class EditionNames
{
    /// <summary>
    /// Any value other than Pro or Max, including an undefined enum value, is shown as Free.
    /// </summary>
    public static string EditionName(LicenseEdition edition) =>
        edition switch
        {
            LicenseEdition.Pro => "Pro",
            LicenseEdition.Max => "Max",
            _ => "Free"
        };
}
internal static class Program
{
    /// <summary>
    /// The runner's integer result becomes the process exit code.
    /// </summary>
    public static int Main(string[] args) =>
        CliRunner.RunAsync(args).GetAwaiter().GetResult();
}
internal sealed record LicenseStatus(
    LicenseEdition Edition,
    string? DeviceId = null,
    string? LicensePath = null,
    LicensePayload? Payload = null,
    string? Error = null)
{
    public LicensePolicy Policy => LicensePolicies.Get(Edition);
}
internal static partial class LicenseManager
{
    private const string LicenseFileName = ".lockbox.license";
    private static LicenseStatus? _current;
    /// <summary>
    /// ComputeStatus runs on the first read only, and later reads reuse that status until Refresh
    /// replaces it.
    /// </summary>
    public static LicenseStatus Current =>
        _current ??= ComputeStatus();
    public static string? DeviceId => Current.DeviceId;
    public static LicensePolicy CurrentPolicy => Current.Policy;
    public static IReadOnlyList<CryptoProfile> AllowedProfiles =>
        CryptoProfiles.ForEdition(Current.Edition);
    public static LicenseStatus Refresh()
    {
        return _current = ComputeStatus();
    }
    /// <summary>
    /// This compares the underlying enum values, so the order in which LicenseEdition declares its
    /// members decides which editions pass.
    /// </summary>
    public static bool IsAllowed(CryptoProfile profile) =>
        Current.Edition >= profile.MinimumEdition;
    private static IEnumerable<string> CandidateLicensePaths() =>
        LicenseStoragePaths.CandidateLicensePaths(LicenseFileName);
}
