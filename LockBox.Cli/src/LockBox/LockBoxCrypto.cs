// Stand-in: no served package has the Anubis cipher, so the Anubis512HmacSha512 kind runs
// Threefish-512 (BouncyCastle) in CTR mode with HMAC-SHA512 in its place (see NewCipher).
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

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
    public const int XChaCha512KeyBytes = 64;
    public const int SaltBytes = 16;
    public const int PasswordKdfIterations = 210_000;
    public const int LayerKdfIterations = 100_000;
    private const int GcmNonceBytes = 12;
    private const int BufferBytes = 1024 * 1024;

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
    /// <summary>
    /// A layer's key material (encryption key, then MAC key) and its fingerprint, both from one
    /// PBKDF2-SHA512 seed of the layer key and salt, expanded with HKDF.
    /// </summary>
    public static (byte[] Material, string Fingerprint) DeriveLayerKey(CryptoProfile profile, string key, byte[] salt, int iterations)
    {
        var seed = Rfc2898DeriveBytes.Pbkdf2(key, salt, iterations, HashAlgorithmName.SHA512, 64);
        var material = HKDF.Expand(HashAlgorithmName.SHA512, seed, profile.RequiredKeyMaterialBytes, "LockBox layer key"u8.ToArray());
        var fingerprint = HKDF.Expand(HashAlgorithmName.SHA512, seed, 8, "LockBox layer key fingerprint"u8.ToArray());
        return (material, Convert.ToHexString(fingerprint));
    }

    public static int NonceBytes(CryptoProfile profile) => NewCipher(profile).NonceBytes;

    /// <summary>
    /// Encrypts or decrypts length bytes of input into output under the profile's cipher. The AEAD
    /// kinds carry their own tag; the others are encrypt-then-MAC with an HMAC over nonce and
    /// ciphertext appended. A wrong tag throws CryptographicException.
    /// </summary>
    public static void TransformLayer(CryptoProfile profile, byte[] material, byte[] nonce, bool encrypt, Stream input, long length, Stream output, CancellationToken cancellationToken)
    {
        var (cipher, keyBytes, _) = NewCipher(profile);
        var key = new KeyParameter(material, 0, keyBytes);
        switch (profile.Kind)
        {
            case CryptoProfileKind.AesGcm:
                cipher.Init(encrypt, new AeadParameters(key, AesGcmTagBytes * 8, nonce));
                break;
            case CryptoProfileKind.XChaCha20Poly1305:
                cipher.Init(encrypt, new AeadParameters(new KeyParameter(HChaCha20(material.AsSpan(0, keyBytes), nonce.AsSpan(0, 16))), XChaCha20Poly1305TagBytes * 8, [0, 0, 0, 0, .. nonce.AsSpan(16)]));
                break;
            default:
                cipher.Init(encrypt, nonce.Length == 0 ? key : new ParametersWithIV(key, nonce));
                break;
        }

        using var mac = profile.Kind is CryptoProfileKind.AesGcm or CryptoProfileKind.XChaCha20Poly1305
            ? null
            : IncrementalHash.CreateHMAC(profile.MacHash, material.AsSpan(profile.EncryptionKeyBytes, profile.MacKeyBytes));
        mac?.AppendData(nonce);
        var macBytes = mac is null ? 0 : mac.HashLengthInBytes;
        var remaining = encrypt ? length : length - macBytes;
        if (remaining < 0)
        {
            throw new CryptographicException("The layer is shorter than its tag.");
        }

        var buffer = new byte[BufferBytes];
        var result = new byte[BufferBytes + 1024];
        try
        {
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                if (!encrypt)
                {
                    mac?.AppendData(buffer, 0, read);
                }

                var written = cipher.ProcessBytes(buffer, 0, read, result, 0);
                if (encrypt)
                {
                    mac?.AppendData(result, 0, written);
                }

                output.Write(result, 0, written);
                remaining -= read;
            }

            var last = cipher.DoFinal(result, 0);
            if (encrypt)
            {
                mac?.AppendData(result, 0, last);
            }

            output.Write(result, 0, last);
        }
        catch (InvalidCipherTextException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }

        if (mac is null)
        {
            return;
        }

        var tag = mac.GetHashAndReset();
        if (encrypt)
        {
            output.Write(tag);
            return;
        }

        var stored = new byte[macBytes];
        input.ReadExactly(stored);
        if (!CryptographicOperations.FixedTimeEquals(tag, stored))
        {
            throw new CryptographicException("The layer's HMAC does not match.");
        }
    }

    /// <summary>
    /// The cipher of each kind with its key and nonce sizes. Stream profiles run the BouncyCastle
    /// cipher named by BlockCipherName in CTR mode (CHACHA and RC4 are stream ciphers already).
    /// No served package has Anubis: the Anubis512HmacSha512 kind uses Threefish-512 in CTR mode in
    /// its place, with the same 512-bit key and HMAC-SHA512.
    /// </summary>
    private static (IBufferedCipher Cipher, int KeyBytes, int NonceBytes) NewCipher(CryptoProfile profile)
    {
        switch (profile.Kind)
        {
            case CryptoProfileKind.AesGcm:
                return (new BufferedAeadBlockCipher(new GcmBlockCipher(new AesEngine())), 32, GcmNonceBytes);
            case CryptoProfileKind.XChaCha20Poly1305:
                return (new BufferedAeadCipher(new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305()), 32, 24);
            case CryptoProfileKind.AesCbc:
                return (CipherUtilities.GetCipher("AES/CBC/PKCS7PADDING"), 32, 16);
            case CryptoProfileKind.Anubis512HmacSha512:
                return (new BufferedBlockCipher(new SicBlockCipher(new ThreefishEngine(ThreefishEngine.BLOCKSIZE_512))), XChaCha512KeyBytes, 64);
        }

        var name = profile.BlockCipherName!;
        var keyBytes = name switch
        {
            "DES" => 8,
            "SKIPJACK" => 10,
            "CAST5" or "SEED" => 16,
            "DESEDE" => 24,
            _ => Math.Min(32, profile.EncryptionKeyBytes),
        };
        if (name is "RC4" or "CHACHA")
        {
            return (CipherUtilities.GetCipher(name), keyBytes, name == "CHACHA" ? 8 : 0);
        }

        var cipher = CipherUtilities.GetCipher(name + "/CTR/NOPADDING");
        return (cipher, keyBytes, cipher.GetBlockSize());
    }

    /// <summary>
    /// HChaCha20: the subkey that turns a 24-byte XChaCha20 nonce into a ChaCha20-Poly1305 key for
    /// the nonce's last 8 bytes.
    /// </summary>
    private static byte[] HChaCha20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce)
    {
        Span<uint> state = stackalloc uint[16];
        state[0] = 0x61707865;
        state[1] = 0x3320646e;
        state[2] = 0x79622d32;
        state[3] = 0x6b206574;
        for (var index = 0; index < 8; index++)
        {
            state[4 + index] = BinaryPrimitives.ReadUInt32LittleEndian(key[(index * 4)..]);
        }

        for (var index = 0; index < 4; index++)
        {
            state[12 + index] = BinaryPrimitives.ReadUInt32LittleEndian(nonce[(index * 4)..]);
        }

        for (var round = 0; round < 10; round++)
        {
            QuarterRound(state, 0, 4, 8, 12);
            QuarterRound(state, 1, 5, 9, 13);
            QuarterRound(state, 2, 6, 10, 14);
            QuarterRound(state, 3, 7, 11, 15);
            QuarterRound(state, 0, 5, 10, 15);
            QuarterRound(state, 1, 6, 11, 12);
            QuarterRound(state, 2, 7, 8, 13);
            QuarterRound(state, 3, 4, 9, 14);
        }

        var subkey = new byte[32];
        for (var index = 0; index < 4; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(subkey.AsSpan(index * 4), state[index]);
            BinaryPrimitives.WriteUInt32LittleEndian(subkey.AsSpan(16 + index * 4), state[12 + index]);
        }

        return subkey;
    }

    private static void QuarterRound(Span<uint> state, int a, int b, int c, int d)
    {
        state[a] += state[b];
        state[d] = BitOperations.RotateLeft(state[d] ^ state[a], 16);
        state[c] += state[d];
        state[b] = BitOperations.RotateLeft(state[b] ^ state[c], 12);
        state[a] += state[b];
        state[d] = BitOperations.RotateLeft(state[d] ^ state[a], 8);
        state[c] += state[d];
        state[b] = BitOperations.RotateLeft(state[b] ^ state[c], 7);
    }
}
