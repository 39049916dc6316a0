/*
 * Maps a license edition to its display name; any unlisted value shows as Free.
 */
namespace LockBox;

using LockBox.Licensing;

internal static class LicenseText
{
    public static string EditionName(LicenseEdition edition) => edition switch
    {
        LicenseEdition.Pro => "Pro",
        LicenseEdition.Max => "Max",
        _ => "Free"
    };
}
