/*
 * Works out which license edition this device runs under, caches that status, and activates new
 * license keys. The status loads lazily from the first candidate license file whose key passes
 * LicenseKeyCodec checks against the embedded public key and matches this device's ID. If no file
 * qualifies, it falls back to Free. Activate checks a key the same way, writes it to the first
 * writable candidate path and replaces the cached status. Refresh re-reads the status from disk.
 */
namespace LockBox;

using System;
using System.Collections.Generic;
using System.IO;
using LockBox.Licensing;

/// <summary>
/// LicensePath and Payload are null when no valid license was found, and Error then holds the
/// message from the last candidate that failed.
/// </summary>
internal sealed record AppLicenseStatus(LicenseEdition Edition, string DeviceId, string? LicensePath, LicensePayload? Payload, string? Error)
{
    public LicensePolicy Policy => LicensePolicies.Get(Edition);
}

internal static class AppLicenseManager
{
    private const string LicenseFileName = ".lockbox.license";

    /// <summary>
    /// PEM public key handed to LicenseKeyCodec whenever a license key is read, both on load and on
    /// activation.
    /// </summary>
    private const string VendorPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsasz//OPj/rOhOhxC345\n" +
        "Sz/4L1YkRV1wUKML293TS7Q3yqaBJrPuDasbBMQUpCVni17+2zJuv2hYTiroHHG5\n" +
        "iq2dYE1UIXeSt3Kue/Kqw0pPc1ot63zpfknKEWkq6AJJtb2z5W3JjHLyAoEuV8HE\n" +
        "5VvcLacAHO4r2icrc4GsKp2Fi41oIU+3k282gCepqPTK6gTHO6S4mR9O5QD1y50Y\n" +
        "0zRPlaEag13eVWeOj6MmWoIjqjTwS0PSe6YK0N4okjEiRsoIVWMr01zjI6X4in3L\n" +
        "v6hk3QaIpK+RmuVoig/ZVqDvE8i2dldUjsqtxxZXmA4oURglJLFJsjS5MaLqBhOC\n" +
        "evY5/kTjCqxTyCUfN38LxUKzG5yur3r9LNMNd//38EC/pyWHxlChBi5YOBVuwcil\n" +
        "IfISA0bpWz02oymaXfDkdcTknS5LeGyD+1+X5CH5nyYM3g45m78+NzMRLmgxXvp0\n" +
        "6uoox1FjQdIDAXNzLYlnkx41eiZFLO37AY6DWkc3QgsRAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Stays null until the first read of Current, Refresh or Activate.
    /// </summary>
    private static AppLicenseStatus? _current;

    /// <summary>
    /// Loads on first access, then reuses the cached status until Refresh or Activate replaces it.
    /// </summary>
    public static AppLicenseStatus Current => _current ??= Load();
    public static string DeviceId => Current.DeviceId;
    public static LicensePolicy CurrentPolicy => Current.Policy;
    public static IReadOnlyList<CryptoProfile> AllowedProfiles => CryptoProfiles.ForEdition(Current.Edition);

    public static AppLicenseStatus Refresh()
    {
        _current = Load();
        return _current;
    }

    public static AppLicenseStatus Activate(string licenseKey)
    {
        var deviceId = DeviceIdService.GetDeviceId();
        // An invalid key throws with the translated codec error, so nothing is saved and the
        // cached status stays as it was.
        if (!LicenseKeyCodec.TryReadLicenseKey(licenseKey, VendorPublicKeyPem, out var payload, out var error))
            throw new InvalidOperationException(Localization.Translate(error!));
        if (!LicenseKeyCodec.IsForDevice(payload, deviceId))
            throw new InvalidOperationException(Localization.Translate("LicenseDeviceMismatch"));

        // Saving comes only after both checks pass, so a key that fails either check is never
        // written to disk.
        var path = SaveLicenseKey(licenseKey);
        _current = new AppLicenseStatus(payload.Edition, deviceId, path, payload, null);
        return _current;
    }

    /// <summary>
    /// Compares enum values, so an edition whose value is greater than or equal to the profile's
    /// minimum is allowed.
    /// </summary>
    public static bool IsAllowed(CryptoProfile profile) => Current.Edition >= profile.MinimumEdition;

    private static AppLicenseStatus Load()
    {
        var deviceId = DeviceIdService.GetDeviceId();
        string? firstError = null;

        // Candidates are tried in order and the first valid one wins. Missing files are skipped
        // without recording an error.
        foreach (var path in CandidateLicensePaths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                var raw = File.ReadAllText(path).Trim();
                if (!LicenseKeyCodec.TryReadLicenseKey(raw, VendorPublicKeyPem, out var payload, out var error))
                {
                    firstError = Localization.Translate(error!);
                    continue;
                }
                if (!LicenseKeyCodec.IsForDevice(payload, deviceId))
                {
                    firstError = Localization.Translate("LicenseDeviceMismatch");
                    continue;
                }
                return new AppLicenseStatus(payload.Edition, deviceId, path, payload, null);
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file, is recorded and the next path is
                // tried.
                firstError = ex.Message;
            }
        }

        // With no usable license the device runs as Free, keeping the last error for display.
        return new AppLicenseStatus(LicenseEdition.Free, deviceId, null, null, firstError);
    }

    private static string SaveLicenseKey(string licenseKey)
    {
        Exception? lastError = null;

        foreach (var path in CandidateLicensePaths())
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                // Paths with no directory part are skipped rather than written.
                if (string.IsNullOrWhiteSpace(directory))
                    continue;

                Directory.CreateDirectory(directory);
                File.WriteAllText(path, licenseKey.Trim());
                // Hiding the file is best-effort. The key is already written, so any failure here
                // is ignored.
                try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
                return path;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                lastError = ex;
            }
        }

        // lastError is null if every path was skipped for lacking a directory.
        throw new IOException(Localization.Translate("LicenseSaveFailed"), lastError);
    }

    private static IEnumerable<string> CandidateLicensePaths()
        => LicenseStoragePaths.CandidateLicensePaths(LicenseFileName);
}
