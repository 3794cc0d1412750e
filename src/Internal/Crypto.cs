/*
 * Encrypts and decrypts byte payloads with a string key. One PBKDF2-SHA256 derivation yields both
 * an AES key and an HMAC-SHA1 key. The payload is AES-CBC encrypted under a fresh IV, and an HMAC
 * is computed over the ciphertext. The three parts are joined as iv.tag.ciphertext in unpadded
 * base64url. Decryption parses that string, recomputes and compares the HMAC, and decrypts only on
 * a match, so both sides need the same key and iteration count.
 */
using System.Security.Cryptography;

namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

internal class Crypto
{
    private readonly int _kdfIterations;

    public Crypto(int kdfIterations = 5)
    {
        _kdfIterations = kdfIterations;
    }

    public string EncryptUrlSafe(string key, ReadOnlySpan<byte> payload)
    {
        // An empty payload is rejected before any key derivation takes place.
        if (payload.Length == 0)
        {
            throw new ArgumentException("Payload length must be greater than 0", nameof(payload));
        }

        // A new random IV per call makes two encryptions of the same payload differ.
        var iv = GenerateIv(16);
        (var encryptionKey, var signingKey) = DeriveEncryptionAndSigningKeys(key, _kdfIterations);

        // EncryptCbc applies PKCS7 padding by default, so a 20-byte payload becomes 32 bytes of
        // ciphertext, and so does a 16-byte one.
        var ciphertextSpan = EncryptAesCbc(encryptionKey, iv, payload);
        var signature = GetHmacSha1Signature(signingKey, ciphertextSpan);

        return SerializeCiphertext(iv, ciphertextSpan, signature);
    }

    public byte[] DecryptUrlSafe(string key, string blob)
    {
        (var encryptionKey, var signingKey) = DeriveEncryptionAndSigningKeys(key, _kdfIterations);
        (var iv, var ciphertext, var storedSignature) = DeserializeCiphertext(blob);

        // The signature is checked first, and a mismatch throws CryptographicException without
        // decrypting. A malformed blob fails earlier, with ArgumentException or a base64
        // FormatException.
        var actualSignature = GetHmacSha1Signature(signingKey, ciphertext);
        if (!actualSignature.SequenceEqual(storedSignature))
        {
            throw new CryptographicException("Signature mismatch");
        }

        return DecryptAesCbc(encryptionKey, iv, ciphertext);
    }

    private static byte[] GenerateIv(int sizeBytes)
    {
        var ivData = new byte[sizeBytes];
        RandomNumberGenerator.Fill(ivData);
        return ivData;
    }

    private static byte[] EncryptAesCbc(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> payload)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(payload, iv);
    }

    private static byte[] DecryptAesCbc(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> payload)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(payload, iv);
    }

    private static byte[] GetHmacSha1Signature(byte[] signingKey, ReadOnlySpan<byte> payload)
    {
        using var hmac = new HMACSHA1();
        hmac.Key = signingKey;

        // The tag is always 20 bytes, the HMAC-SHA1 output size.
        return hmac.ComputeHash(payload.ToArray());
    }

    private static byte[] DeriveKey(string key, int keyLength, int iterationCount = 1000)
    {
        // The salt is constant, so the same key and iteration count always derive the same bytes,
        // which DecryptUrlSafe depends on.
        byte[] salt = "2zIFTzd25Xa1"u8.ToArray();

        // See remarks: https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.rfc2898derivebytes
        using var deriveBytes = new Rfc2898DeriveBytes(key, salt, iterationCount, HashAlgorithmName.SHA256);
        return deriveBytes.GetBytes(keyLength);
    }

    private static (byte[], byte[]) DeriveEncryptionAndSigningKeys(string key, int kdfIterations)
    {
        // One 32-byte derivation is split: first 16 bytes for AES (so AES-128), last 16 for HMAC.
        byte[] keyMaterial = DeriveKey(key, 32, kdfIterations);
        return (keyMaterial.AsSpan(..16).ToArray(), keyMaterial.AsSpan(16..).ToArray());
    }

    private static string SerializeCiphertext(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag)
    {
        var encodedIv = Encode(iv);
        var encodedCiphertext = Encode(ciphertext);
        var encodedTag = Encode(tag);

        return CreateEncryptedString(encodedIv, encodedTag, encodedCiphertext);
    }

    /// <summary>
    /// The field order is iv, tag, ciphertext, and DeserializeCiphertext reads the parts back in
    /// that order.
    /// </summary>
    private static string CreateEncryptedString(string iv, string tag, string ciphertext) => $"{iv}.{tag}.{ciphertext}";

    private static string Encode(ReadOnlySpan<byte> data) => data.ToBase64UrlSafe();

    private static byte[] Decode(string data) => data.FromBase64UrlSafe();

    private static (byte[] iv, byte[] text, byte[] tag) DeserializeCiphertext(string blob)
    {
        // A count of 3 bounds the split, and since base64url has no '.', valid input has exactly
        // two separators.
        var parts = blob.Split('.', 3);

        if (parts.Length != 3)
        {
            throw new ArgumentException("Bad encrypted message structure", nameof(blob));
        }

        var iv = Decode(parts[0]);
        var text = Decode(parts[2]);
        var tag = Decode(parts[1]);

        return (iv, text, tag);
    }
}
