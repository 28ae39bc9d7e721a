using System.Security.Cryptography;
using System.Text;

namespace Dallevo.Core.Container;

/// <summary>
/// The archive's cryptography. Named Security so that Container's calls bind to this type rather
/// than to the Dallevo.Core.Security namespace.
/// </summary>
internal static class Security
{
    /// <summary>Derives the per-archive AES-256 key from the archive key and its id.</summary>
    public static byte[] DeriveKey(byte[] key, string containerId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, Encoding.UTF8.GetBytes(containerId));

    /// <summary>AES-CBC with a fresh IV, which leads the returned blob.</summary>
    public static byte[] EncryptMetadata(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(data, iv)];
    }

    public static byte[] DecryptMetadata(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
    }

    public static byte[] SignMetadata(byte[] data, byte[] key) => HMACSHA256.HashData(key, data);

    public static bool ValidateMetadata(byte[] data, byte[] signature, byte[] key)
        => CryptographicOperations.FixedTimeEquals(SignMetadata(data, key), signature);

    /// <summary>A per-file nonce from the entry's normalized, lower-cased path.</summary>
    public static byte[] GenerateNonce(string filePath)
        => SHA256.HashData(Encoding.UTF8.GetBytes(PathUtil.Normalize(filePath).ToLowerInvariant()));

    /// <summary>
    /// XORs the data with an AES-CTR key stream keyed by the nonce, so the same call encrypts and
    /// decrypts.
    /// </summary>
    public static byte[] File_EncryptDecrypt(byte[] data, byte[] nonce)
    {
        using var aes = Aes.Create();
        aes.Key = nonce;
        var counter = new byte[16];
        var result = new byte[data.Length];
        for (int offset = 0; offset < data.Length; offset += 16)
        {
            BitConverter.TryWriteBytes(counter, (long)(offset / 16));
            var block = aes.EncryptEcb(counter, PaddingMode.None);
            for (int i = 0; i < 16 && offset + i < data.Length; i++)
                result[offset + i] = (byte)(data[offset + i] ^ block[i]);
        }
        return result;
    }
}
