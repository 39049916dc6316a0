namespace LockBox.Licensing;

using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Editions are ordered, so a higher edition satisfies every lower minimum. Home is the same
/// edition as Free: the one every user has without a licence.
/// </summary>
public enum LicenseEdition
{
    Free,
    Home = Free,
    Pro,
    Max,
}

public sealed record LicensePolicy(
    LicenseEdition Edition,
    int MaxEncryptionLayers,
    bool AllowsCompression,
    bool AllowsCryptoPadding,
    bool AllowsContainerSplitting,
    bool AllowsContainerDestruction,
    bool AllowsScheduler);

public static class LicensePolicies
{
    private static readonly LicensePolicy Free = new(LicenseEdition.Free, 3, false, false, false, false, false);
    private static readonly LicensePolicy Pro = new(LicenseEdition.Pro, 10, true, true, true, false, false);
    private static readonly LicensePolicy Max = new(LicenseEdition.Max, 20, true, true, true, true, true);

    /// <summary>
    /// Any edition other than Pro or Max gets the Free policy.
    /// </summary>
    public static LicensePolicy Get(LicenseEdition edition) => edition switch
    {
        LicenseEdition.Max => Max,
        LicenseEdition.Pro => Pro,
        _ => Free,
    };
}

public sealed class LicensePayload
{
    public LicenseEdition Edition { get; init; }

    public string DeviceId { get; init; } = "";
}

public static class LicenseKeyCodec
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A licence key is base64url(payload JSON) "." base64url(signature), the signature being RSA
    /// PKCS#1 SHA-256 over the payload bytes, checked against the given public key. The error is a
    /// localization key.
    /// </summary>
    public static bool TryReadLicenseKey(string licenseKey, string publicKeyPem, [NotNullWhen(true)] out LicensePayload? payload, out string? error)
    {
        payload = null;
        error = "LicenseInvalidFormat";
        var parts = (licenseKey ?? "").Trim().Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        byte[] body;
        byte[] signature;
        try
        {
            body = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return false;
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!rsa.VerifyData(body, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            error = "LicenseInvalidSignature";
            return false;
        }

        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(body, JsonOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        if (payload is null || string.IsNullOrWhiteSpace(payload.DeviceId))
        {
            payload = null;
            return false;
        }

        error = null;
        return true;
    }

    public static bool IsForDevice(LicensePayload payload, string deviceId)
        => string.Equals(payload.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}

public static class DeviceIdService
{
    /// <summary>
    /// A hash of the operating system's machine id (MachineGuid on Windows, /etc/machine-id
    /// elsewhere), falling back to the machine name, so it is the same on every run on one machine.
    /// </summary>
    public static string GetDeviceId()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("LockBox|" + (ReadMachineId() ?? Environment.MachineName)));
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(index => hex.Substring(index * 4, 4)));
    }

    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }

            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                {
                    return id;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return null;
    }
}

public static class LicenseStoragePaths
{
    /// <summary>
    /// Windows: ProgramData, then Public Documents, then the user's AppData. Elsewhere:
    /// $XDG_CONFIG_HOME/lockbox, then ~/.config/lockbox.
    /// </summary>
    public static IEnumerable<string> CandidateLicensePaths(string fileName)
    {
        if (OperatingSystem.IsWindows())
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LockBox", fileName);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "LockBox", fileName);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LockBox", fileName);
            yield break;
        }

        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (!string.IsNullOrWhiteSpace(configHome))
        {
            yield return Path.Combine(configHome, "lockbox", fileName);
        }

        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "lockbox", fileName);
    }
}
