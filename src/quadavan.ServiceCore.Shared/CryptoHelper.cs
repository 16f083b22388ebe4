using System.Security.Cryptography;
using System.Text;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// AES helpers shared by the services, the card programmer link and the panel link.
/// EncryptStringToBytes/DecryptStringFromBytes and EncryptByteArray/DecryptAraryByte take the IV
/// from the caller; Encrypt/Decrypt put a random IV in front of the cipher text.
/// </summary>
public static class CryptoHelper
{
    /// <summary>
    /// Names of the keys held in the application key list.
    /// </summary>
    public enum PrivateKeyType
    {
        TC_ENCRYPTION_KEY,
        RUNTIME_ENCRYPTION_KEY,
        AppSignature,
        AppCipher,
        A10,
        AccessKey,
        CommonKey,
        Credential,
        DatabaseCryptKey,
        DbEncryptionInitialVector,
        DbEncryptionKey,
        EncryptionKeyConfigEnv,
        EncryptionKeyDefault,
        KeyWord,
        Key_Domain,
        Machine,
        PanelServiceCache,
        PanelServiceHistory,
        ResourceKey,
        RuntimeApplicationImageKey,
        SourcePrefix,
        rsa_key
    }

    private const int IvLength = 16;

    /// <summary>
    /// AES-CBC with PKCS7 padding over the UTF-8 text.
    /// </summary>
    public static byte[] EncryptStringToBytes(string plainText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv, PaddingMode.PKCS7);
    }

    public static string DecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(cipherText, iv, PaddingMode.PKCS7));
    }

    /// <summary>
    /// Returns a random IV followed by the AES-CBC (PKCS7) cipher text of the UTF-8 text, or null
    /// for empty text.
    /// </summary>
    public static byte[]? Encrypt(string plainText, byte[] key)
    {
        if (string.IsNullOrEmpty(plainText))
            return null;

        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(IvLength);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv, PaddingMode.PKCS7);
        var result = new byte[IvLength + cipher.Length];
        Array.Copy(iv, result, IvLength);
        Array.Copy(cipher, 0, result, IvLength, cipher.Length);
        return result;
    }

    /// <summary>
    /// Reverses Encrypt. Returns null when the data is too short or does not decrypt with the key.
    /// </summary>
    public static byte[]? Decrypt(byte[] cipher, byte[] key)
    {
        if (cipher == null || cipher.Length < IvLength * 2 || (cipher.Length - IvLength) % IvLength != 0)
            return null;

        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(cipher.AsSpan(IvLength), cipher.AsSpan(0, IvLength), PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static string? DecryptToString(byte[] cipher, byte[] key)
    {
        var plain = Decrypt(cipher, key);
        return plain == null ? null : Encoding.UTF8.GetString(plain).Trim('\0');
    }

    /// <summary>
    /// AES-CBC without padding: the caller pads the data to whole 16-byte blocks.
    /// </summary>
    public static byte[] EncryptByteArray(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(data, iv, PaddingMode.None);
    }

    public static byte[] DecryptAraryByte(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data, iv, PaddingMode.None);
    }

    /// <summary>
    /// Cuts the text into pieces of chunkSize characters; the last piece may be shorter.
    /// </summary>
    public static IEnumerable<string> Split(string text, int chunkSize)
    {
        for (int i = 0; i < text.Length; i += chunkSize)
        {
            yield return text.Substring(i, Math.Min(chunkSize, text.Length - i));
        }
    }

    /// <summary>
    /// Undoes the salting of EncodeWmsPlusLicense, which puts one extra character after every
    /// piece of 15: the last character of every 16 is dropped.
    /// </summary>
    public static string? RemoveSalt(string? saltedText)
    {
        if (string.IsNullOrEmpty(saltedText))
            return saltedText;

        var result = new StringBuilder();
        foreach (var piece in Split(saltedText, 16))
        {
            result.Append(piece, 0, piece.Length - 1);
        }
        return result.ToString();
    }

    /// <summary>
    /// The 48-byte web password the panels store, as Base64: a random 16-byte salt followed by the
    /// SHA-256 of the salt and the UTF-8 password.
    /// </summary>
    public static string GenerateWebPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var input = new byte[salt.Length + Encoding.UTF8.GetByteCount(password)];
        Array.Copy(salt, input, salt.Length);
        Encoding.UTF8.GetBytes(password, 0, password.Length, input, salt.Length);
        var hash = SHA256.HashData(input);
        var result = new byte[salt.Length + hash.Length];
        Array.Copy(salt, result, salt.Length);
        Array.Copy(hash, 0, result, salt.Length, hash.Length);
        return Convert.ToBase64String(result);
    }
}
