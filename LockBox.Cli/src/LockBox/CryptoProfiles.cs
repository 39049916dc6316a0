/*
 * Holds the fixed, ordered catalog of every encryption profile the program offers, built once when
 * the class is first used. Entries come from two factories. One takes an explicit kind and
 * optional minimum edition; the other takes a block cipher name and always yields a Stream-kind
 * profile available from the Home edition. GetById resolves a layer's stored algorithm id to its
 * profile, and ForEdition filters the catalog for a license edition. Both read the same list and
 * keep its order.
 */
using System.Security.Cryptography;

namespace LockBox;

public static class CryptoProfiles
{
    /// <summary>
    /// Contains 23 entries, and only the second and third require the Pro edition. For the six
    /// kind-based entries the MAC key size passed is a tag-size constant, and both factories copy
    /// it into TagBytes.
    /// </summary>
    public static IReadOnlyList<CryptoProfile> All { get; } =
    [
        CreateProfile("Stream/XChaCha20-Poly1305", "Stream (XChaCha20-Poly1305)", CryptoProfileKind.XChaCha20Poly1305, 32, LockBoxCrypto.XChaCha20Poly1305TagBytes, HashAlgorithmName.SHA512),
        CreateProfile("Stream/AES-Anubis-Twofish", "Stream (AES + Anubis + Twofish)", CryptoProfileKind.AesGcm, 96, LockBoxCrypto.AesGcmTagBytes, HashAlgorithmName.SHA512, LockBox.Licensing.LicenseEdition.Pro),
        CreateProfile("StreamHigh/XChaCha20-Poly1305-512", "Stream High (XChaCha20-Poly1305 / 512-bit legacy)", CryptoProfileKind.Anubis512HmacSha512, LockBoxCrypto.XChaCha512KeyBytes, LockBoxCrypto.AnubisHmacSha512TagBytes, HashAlgorithmName.SHA512, LockBox.Licensing.LicenseEdition.Pro),
        CreateProfile("AES-GCM", "AES-GCM", CryptoProfileKind.AesGcm, 64, LockBoxCrypto.AesGcmTagBytes, HashAlgorithmName.SHA512),
        CreateProfile("AES-CBC", "AES-CBC", CryptoProfileKind.AesCbc, 64, LockBoxCrypto.AesCbcMacBytes, HashAlgorithmName.SHA512),
        CreateProfile("XChaCha20-Poly1305", "XChaCha20-Poly1305", CryptoProfileKind.XChaCha20Poly1305, 32, LockBoxCrypto.XChaCha20Poly1305TagBytes, HashAlgorithmName.SHA512),
        CreateProfile("AES", "AES", "AES", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("SERPENT", "SERPENT", "SERPENT", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("TWOFISH", "TWOFISH", "TWOFISH", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("BLOWFISH", "BLOWFISH", "BLOWFISH", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("CAMELLIA", "CAMELLIA", "CAMELLIA", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("CAST5", "CAST5", "CAST5", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("GOST28147", "GOST28147", "GOST28147", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("DES", "DES", "DES", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("DESEDE", "DESEDE / 3DES", "DESEDE", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("ARIA", "ARIA", "ARIA", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("CHACHA", "CHACHA", "CHACHA", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("RC2", "RC2", "RC2", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("RC4", "RC4", "RC4", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("RC5", "RC5", "RC5", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("RC6", "RC6", "RC6", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("SEED", "SEED", "SEED", 32, 64, HashAlgorithmName.SHA512),
        CreateProfile("SKIPJACK", "SKIPJACK", "SKIPJACK", 32, 64, HashAlgorithmName.SHA512),
    ];

    /// <summary>
    /// Matches ids ignoring case, so "aes-gcm" finds "AES-GCM". An unknown id throws
    /// NotSupportedException with a localized message instead of returning null.
    /// </summary>
    public static CryptoProfile GetById(string id)
    {
        return All.FirstOrDefault(profile => profile.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotSupportedException(Localization.Translate("ErrorUnknownEncryptionAlgorithm", id));
    }

    /// <summary>
    /// Compares edition enum values, so an edition below Pro gets every entry except the two marked
    /// Pro; order follows All.
    /// </summary>
    public static IReadOnlyList<CryptoProfile> ForEdition(LockBox.Licensing.LicenseEdition edition)
    {
        return All.Where(profile => edition >= profile.MinimumEdition).ToList();
    }

    /// <summary>
    /// Every profile gets a 16-byte nonce and TagBytes equal to macKeyBytes; BlockCipherName stays
    /// null.
    /// </summary>
    private static CryptoProfile CreateProfile(string id, string displayName, CryptoProfileKind kind, int encryptionKeyBytes, int macKeyBytes, HashAlgorithmName macHash, LockBox.Licensing.LicenseEdition minimumEdition = LockBox.Licensing.LicenseEdition.Home)
    {
        return new CryptoProfile
        {
            Id = id,
            DisplayName = displayName,
            Kind = kind,
            EncryptionKeyBytes = encryptionKeyBytes,
            MacKeyBytes = macKeyBytes,
            MacHash = macHash,
            NonceBytes = 16,
            TagBytes = macKeyBytes,
            MinimumEdition = minimumEdition,
        };
    }

    /// <summary>
    /// Sets Kind to Stream and keeps the default minimum edition, Home; nonce and tag rules match
    /// the other overload.
    /// </summary>
    private static CryptoProfile CreateProfile(string id, string displayName, string blockCipherName, int encryptionKeyBytes, int macKeyBytes, HashAlgorithmName macHash)
    {
        return new CryptoProfile
        {
            Id = id,
            DisplayName = displayName,
            Kind = CryptoProfileKind.Stream,
            EncryptionKeyBytes = encryptionKeyBytes,
            MacKeyBytes = macKeyBytes,
            MacHash = macHash,
            NonceBytes = 16,
            TagBytes = macKeyBytes,
            BlockCipherName = blockCipherName,
        };
    }
}
