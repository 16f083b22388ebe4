/*
 * Encrypts and decrypts credentials, license strings and passwords with keys kept in a static
 * cache, and derives machine fingerprints and duress PIN codes. The first GetResourceKey call runs
 * LoadAppKeys, which decrypts a JSON key list from two resource strings into the cache and adds a
 * Credential entry built from the runtime encryption key and the KeyWord entry. Every public
 * method gets a key by type, widens it to 32 bytes with PadKeyWithZeros and hands it to
 * CryptoHelper, so key loading always comes before any cipher call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Text;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// One entry of the decrypted key list, holding a key type and its key string.
/// </summary>
internal class KeyInfo
{
    public CryptoHelper.PrivateKeyType Key { get; set; }
    public string Content { get; set; }
}

internal class KeyInfoJson
{
    public IList<KeyInfo> KeyList { get; set; }
}

internal class CryptoPrivate
{
    /// <summary>
    /// Key strings by type, filled once by LoadAppKeys. If a type appears twice in the list, the
    /// later entry wins.
    /// </summary>
    static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = new Dictionary<CryptoHelper.PrivateKeyType, string>();

    /// <summary>
    /// Called only from GetResourceKey, inside its lock. If the resource string is null, nothing is
    /// cached and the next GetResourceKey call tries the load again.
    /// </summary>
    static void LoadAppKeys()
    {
        var md5KeyString = ResourceAccessor.Instance.GetString("BuiltDate");
        var cipher = Convert.FromBase64String(ResourceAccessor.Instance.GetString("AppImage"));
        byte[] key = new byte[32];

        if (md5KeyString != null)
        {
            // Copies as many bytes as the string has characters into the 32-byte buffer, so a
            // string longer than 32 characters makes Array.Copy throw.
            Array.Copy(Encoding.UTF8.GetBytes(md5KeyString), key, md5KeyString.Length);
            var plainText = CryptoHelper.RemoveSalt(CryptoHelper.DecryptStringFromBytes(cipher, key, new byte[16]));
            var options = new JsonSerializerOptions();
            // Enum keys may be written as camelCase names or as integers, because integer values
            // are allowed.
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
            var keyInfoJson = JsonSerializer.Deserialize<KeyInfoJson>(plainText, options);

            if (keyInfoJson != null && (keyInfoJson.KeyList != null))
            {
                foreach (var item in keyInfoJson.KeyList)
                {
                    _cachedKeyInfo[item.Key] = item.Content;
                }

                var rotatingKey = AppSettingsHelper.GetRuntimeEncryptionKey();
                // The indexer throws KeyNotFoundException if the decrypted list has no KeyWord
                // entry.
                var keyWord = _cachedKeyInfo[CryptoHelper.PrivateKeyType.KeyWord];

                // Take last 16 character from rotating key
                if (rotatingKey.Length > 16)
                {
                    // Example: a 20-character key gives index 4, keeping characters 4 to 19.
                    var index = rotatingKey.Length - 16;

                    rotatingKey = rotatingKey.Substring(index, 16);
                }

                // This replaces any Credential entry from the list with the last 16 characters of
                // the rotating key, then "_", then KeyWord.
                _cachedKeyInfo[CryptoHelper.PrivateKeyType.Credential] = rotatingKey + "_" + keyWord;
            }
        }
    }

    /// <summary>
    /// Returns the ciphertext as uppercase hex with no dashes, for example bytes 0x0A 0xFF become
    /// "0AFF". Null or empty input is returned unchanged.
    /// </summary>
    static string CommonEncryptApi(string plainText, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.KeyWord)
    {
        if (string.IsNullOrEmpty(plainText)) return plainText;

        byte[] key = PadKeyWithZeros(GetResourceKey(privateKeyType));
        return BitConverter.ToString(CryptoHelper.EncryptStringToBytes(plainText, key, new byte[16])).Replace("-", "");
    }

    static string CommonDecryptApi(byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.KeyWord)
    {
        // Only input of one or more whole 16-byte blocks is decrypted, and anything else gives
        // null. Trailing NUL characters are trimmed from the result.
        if (cipher != null && cipher.Length % 16 == 0 && cipher.Length >= 16)
        {
            byte[] key = PadKeyWithZeros(GetResourceKey(privateKeyType));
            return CryptoHelper.DecryptStringFromBytes(cipher, key, new byte[16]).Trim('\0');
        }
        return null;
    }

    /// <summary>
    /// Uses the Credential key with CryptoHelper.Encrypt, which takes no IV argument here. Null or
    /// empty input gives null.
    /// </summary>
    public static byte[] EncryptToByteArray(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return null;
        }
        else
        {
            byte[] key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.Credential));
            return CryptoHelper.Encrypt(plainText, key);
        }
    }

    public static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return null;
        }
        else
        {
            var encryptedByteArray = EncryptToByteArray(plainText);

            if (encryptedByteArray != null)
            {
                return Convert.ToBase64String(encryptedByteArray);
            }
            else
            {
                return null;
            }
        }
    }

    public static byte[] DecryptToByteArray(byte[] cipher)
    {
        if (cipher != null)
        {
            byte[] key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.Credential));
            return CryptoHelper.Decrypt(cipher, key);
        }
        return null;
    }

    /// <summary>
    /// Delegates to DecryptToString.
    /// </summary>
    public static string Decrypt(byte[] cipher)
    {
        return DecryptToString(cipher);
    }

    public static string DecryptToString(byte[] cipher)
    {
        if (cipher != null)
        {
            byte[] key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.Credential));
            return CryptoHelper.DecryptToString(cipher, key);
        }
        return null;
    }

    /// <summary>
    /// Expects Base64 text. If Base64 parsing or decryption throws, the input is returned as it is,
    /// so values that are not encrypted pass through. Empty input, or a result with no bytes, gives
    /// null.
    /// </summary>
    public static string DecryptCypherText(string cipherText)
    {
        if (!string.IsNullOrEmpty(cipherText))
        {
            try
            {
                byte[] cipher = DecryptToByteArray(Convert.FromBase64String(cipherText));

                if ((cipher != null) && (cipher.Length > 0))
                {
                    return Encoding.UTF8.GetString(cipher)?.Trim('\0');
                }
            }
            catch (Exception)
            {
                // no need to throw error
                return cipherText;
            }
        }
        return null;
    }

    /// <summary>
    /// Example: "abc" gives its 3 UTF-8 bytes followed by 29 zero bytes. A key longer than size
    /// characters makes Array.Copy throw.
    /// </summary>
    private static byte[] PadKeyWithZeros(string key, int size = 32)
    {
        byte[] paddedKey = new byte[size];

        if (key != null)
        {
            Array.Copy(Encoding.UTF8.GetBytes(key), paddedKey, key.Length);
        }

        return paddedKey;
    }
    
    public static string GetResourceKey(CryptoHelper.PrivateKeyType type)
    {
        // The lock covers only the load check. The lookup below runs outside it.
        lock (_cachedKeyInfo)
        {
            if (_cachedKeyInfo.Count == 0)
            {
                LoadAppKeys();
            }
        }

        if (_cachedKeyInfo.ContainsKey(type))
        {
            return _cachedKeyInfo[type];
        }
        return null;
    }

    public static string EncryptCredential(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return plainText;

        return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.Credential);
    }
    
    public static string DecryptCredential(byte[] cipher)
    {
        return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.Credential); 
    }

    /// <summary>
    /// Puts one random character after each 15-character chunk, then encrypts with the KeyWord key
    /// into hex. DecodeWmsPlusLicense reverses this with a hex parse, CommonDecryptApi and
    /// RemoveSalt.
    /// </summary>
    public static string EncodeWmsPlusLicense(string plainText)
    {
        // Salt the plaintext
        if (!string.IsNullOrEmpty(plainText))
        {
            Random random = new Random();
            string saltedPlain = string.Empty;

            var plainTextChunk = CryptoHelper.Split(plainText, 15);

            foreach (var chunk in plainTextChunk)
            {
                // Next(74) gives 0 to 73, so the salt character code is 48 to 121, which is '0' to
                // 'y'.
                string salt = new string((char)(random.Next(74) + 48), 1);
                saltedPlain += (chunk + salt);
            }

            return CommonEncryptApi(saltedPlain);
        }
        return null;
    }
    
    public static string DecodeWmsPlusLicense(string licenseSignature)
    {
        string licenseKey = null;

        if (!string.IsNullOrEmpty(licenseSignature))
        {
            var saltedPlain = ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature);
            licenseKey = CryptoHelper.RemoveSalt(CommonDecryptApi(saltedPlain));
        }

        return licenseKey;
    }

    public static string DecryptDefaultAdminPassword(byte[] cipher)
    {
        return CommonDecryptApi(cipher);
    }

    /// <summary>
    /// HMAC-SHA256 keyed with the padded KeyWord key, returned as 64 lowercase hex characters.
    /// </summary>
    static string HashString(string text)
    {
        byte[] key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.KeyWord));
        
        using (var hmac = new HMACSHA256(key))
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            return BitConverter.ToString(hmac.ComputeHash(data)).Replace("-", "").ToLower();
        }
    }

    static string GetNonWindowsFingerprint()
    {
        // Uses the current local time in ticks, so the value changes from call to call.
        return $"{DateTime.Now.Ticks}";
    }

    public static string GetMachineFingerprint()
    {
        string machineFingerprint = string.Empty;
        if (OperatingSystem.IsWindows())
        {
            // Reads the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography and hashes it
            // with HashString.
            using (RegistryKey rkCrypt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                machineFingerprint = HashString(rkCrypt?.GetValue("MachineGuid")?.ToString());
            }
        }
        else
        {
            machineFingerprint = GetNonWindowsFingerprint();
        }

        return machineFingerprint;
    }

    /// <summary>
    /// Builds two PINs by lowering and raising the last digit by one, wrapping between 0 and 9, and
    /// returns both encrypted with the Credential key. Example: "1234" gives "1233" and "1235", and
    /// "1230" gives "1239" and "1231". long.Parse throws if the PIN is not numeric.
    /// </summary>
    public static (string, string) GetDuressPinCodes(string PinCode)
    {
        if (!string.IsNullOrEmpty(PinCode))
        {
            var last = long.Parse(PinCode) % 10;
            var duress1Str = PinCode[..^1];
            var duress2 = PinCode[..^1];
            var duress1 = duress1Str + (last == 0 ? "9" : $"{last-1}");
            duress2 += (last == 9 ? "0" : $"{last+1}");
            var res1 = CryptoPrivate.EncryptCredential(duress1.ToString());
            var res2 = CryptoPrivate.EncryptCredential(duress2.ToString());
            return new (res1, res2);
        }
        return new (null, null);
    }
}
