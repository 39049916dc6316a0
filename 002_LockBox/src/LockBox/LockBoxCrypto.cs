using System.Security.Cryptography;

namespace LockBox;

public enum CryptoProfileKind
{
    Stream,
    AesGcm,
    AesCbc,
    XChaCha20Poly1305,
    Anubis512HmacSha512,
}

public static class LockBoxCrypto
{
    public const int AesGcmTagBytes = 16;
    public const int XChaCha20Poly1305TagBytes = 16;
    public const int AesCbcMacBytes = 64;
    public const int AnubisHmacSha512TagBytes = 64;
    public const int Xchacha512CinemaKeyBytes = 64;
    public const int SaltBytes = 16;
    public const int PasswordKdfIterations = 210_000;
    private const int GcmNonceBytes = 12;

    /// <summary>
    /// Salt, nonce, AES-256-GCM ciphertext and tag, the key derived from the password with
    /// PBKDF2-SHA512. Used for the container metadata, key archives and task files.
    /// </summary>
    public static byte[] EncryptWithPassword(byte[] plain, string password)
    {
        var result = new byte[SaltBytes + GcmNonceBytes + plain.Length + AesGcmTagBytes];
        RandomNumberGenerator.Fill(result.AsSpan(0, SaltBytes + GcmNonceBytes));
        using var aes = new AesGcm(PasswordKey(password, result.AsSpan(0, SaltBytes)), AesGcmTagBytes);
        aes.Encrypt(
            result.AsSpan(SaltBytes, GcmNonceBytes),
            plain,
            result.AsSpan(SaltBytes + GcmNonceBytes, plain.Length),
            result.AsSpan(result.Length - AesGcmTagBytes));
        return result;
    }

    /// <summary>
    /// False for a wrong password and for damaged or foreign data alike.
    /// </summary>
    public static bool TryDecryptWithPassword(byte[] data, string password, out byte[] plain)
    {
        plain = [];
        var length = data.Length - SaltBytes - GcmNonceBytes - AesGcmTagBytes;
        if (length < 0)
        {
            return false;
        }

        var result = new byte[length];
        using var aes = new AesGcm(PasswordKey(password, data.AsSpan(0, SaltBytes)), AesGcmTagBytes);
        try
        {
            aes.Decrypt(
                data.AsSpan(SaltBytes, GcmNonceBytes),
                data.AsSpan(SaltBytes + GcmNonceBytes, length),
                data.AsSpan(data.Length - AesGcmTagBytes),
                result);
        }
        catch (CryptographicException)
        {
            return false;
        }

        plain = result;
        return true;
    }

    private static byte[] PasswordKey(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordKdfIterations, HashAlgorithmName.SHA512, 32);
}
