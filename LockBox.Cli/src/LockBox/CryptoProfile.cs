/*
 * Describes one encryption algorithm option: its kind, key, nonce and tag sizes, MAC hash,
 * optional block cipher name, and the lowest license edition allowed to use it.
 */
using System.Security.Cryptography;

namespace LockBox;

public sealed class CryptoProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public CryptoProfileKind Kind { get; init; }
    public int EncryptionKeyBytes { get; init; }
    public int MacKeyBytes { get; init; }
    public HashAlgorithmName MacHash { get; init; } = HashAlgorithmName.SHA512;
    public int NonceBytes { get; init; }
    public int TagBytes { get; init; }
    public string? BlockCipherName { get; init; }
    public LockBox.Licensing.LicenseEdition MinimumEdition { get; init; } = LockBox.Licensing.LicenseEdition.Home;

    /// <summary>
    /// Total key bytes one layer needs, e.g. 32 + 64 = 96 for the plain block-cipher profiles.
    /// </summary>
    public int RequiredKeyMaterialBytes => EncryptionKeyBytes + MacKeyBytes;

    public override string ToString() => DisplayName;
}
