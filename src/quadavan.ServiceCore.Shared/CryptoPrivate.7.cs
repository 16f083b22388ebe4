/*
 * Provides the symmetric encryption, license encoding and machine fingerprinting built on
 * CryptoHelper. Every key comes from GetResourceKey. On the first lookup it fills the static
 * _cachedKeyInfo dictionary by decrypting an embedded resource (LoadAppKeys), which also derives
 * DbEncryptionKey from the runtime key and the initial-vector entry. There are two cipher formats.
 * Base64 or raw bytes go through CryptoHelper.Encrypt/Decrypt with DbEncryptionKey. Hex text goes
 * through EncryptStringToBytes with a zero IV, and the license codec adds random salt characters
 * to that form. Fingerprints are HMAC-SHA256 hashes of registry and WMI values, and the
 * fingerprint and WMI scope are kept in statics after first use.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;


namespace quadavan.ServiceCore.Shared;

/// <summary>
/// One entry of the decrypted key list. The converter in LoadAppKeys lets Key be read from JSON
/// either as a camel-case enum name or as its integer value, and Content is the key text stored
/// under it.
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

internal partial class CryptoPrivate
{
    /// <summary>
    /// Starts empty. An empty dictionary is the signal for GetResourceKey to run LoadAppKeys, and
    /// GetResourceKey also uses the dictionary as its lock object.
    /// </summary>
    static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = new();
    
    static readonly object WmiLock = new();
    
    /// <summary>
    /// Decrypts the base64 "AppImage" resource, using the "BuiltDate" resource text as key
    /// material, then strips the salt and parses the JSON key list into _cachedKeyInfo.
    /// </summary>
    private static void LoadAppKeys()
    {
        var buildDate = ResourceAccessor.Instance.GetString("BuiltDate");
        var bytes = ResourceAccessor.Instance.GetString("AppImage");
        var cipher = Convert.FromBase64String(bytes);
        var iv = new byte[32];
        // With no build date nothing is stored, so the dictionary stays empty and every later
        // GetResourceKey call runs this method again.
        if (buildDate != null)
        {
            // Copies as many bytes as the date string has characters into the 32-byte buffer, and
            // a date longer than 32 characters makes Array.Copy throw. The buffer is passed in the
            // same position where CommonDecryptApi passes its key, together with a 16-byte zero
            // array.
            Array.Copy(Encoding.UTF8.GetBytes(buildDate), iv, buildDate.Length);

            var jsonString = CryptoHelper.RemoveSalt(CryptoHelper.DecryptStringFromBytes(cipher, iv, new byte[16])!);
            var options = new JsonSerializerOptions();
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(
                JsonNamingPolicy.CamelCase,
                allowIntegerValues: true));
            KeyInfoJson keyJson = JsonSerializer.Deserialize<KeyInfoJson>(jsonString, options);
            if (keyJson != null && keyJson.KeyList != null)
            {
                foreach (var item in keyJson.KeyList)
                {
                    // A key type listed twice keeps the content of its last occurrence.
                    _cachedKeyInfo[item.Key] = (string)item.Content;
                }

                var licenseEncryptionSalt = AppSettingsHelper.GetRuntimeEncryptionKey();
                // The indexer throws KeyNotFoundException if the list has no initial-vector entry.
                // Entries already stored stay in place, so the count is non-zero and no reload
                // happens afterwards.
                var initialVector = _cachedKeyInfo[CryptoHelper.PrivateKeyType.DbEncryptionInitialVector];
                // Keeps only the last 16 characters. For example, a 20-character value
                // "ABCDEFGHIJKLMNOPQRST" gives start index 4 and leaves "EFGHIJKLMNOPQRST".
                if (licenseEncryptionSalt.Length > 16)
                {
                    var licenseEncryptionSaltStartIndex = licenseEncryptionSalt.Length - 16;
                    licenseEncryptionSalt = licenseEncryptionSalt.Substring(licenseEncryptionSaltStartIndex, 16);
                }
                // Builds DbEncryptionKey as "<last 16 chars>_<initial vector>". Encryption later
                // pads this to 32 bytes with PadKeyWithZeros, so the combined text has to fit in
                // 32 characters.
                _cachedKeyInfo[CryptoHelper.PrivateKeyType.DbEncryptionKey]
                    = licenseEncryptionSalt + "_" + initialVector;
            }
        }
    }

    /// <summary>
    /// Returns null or empty input unchanged. Otherwise it encrypts with the chosen key, padded to
    /// 32 bytes, and a 16-byte zero IV, and returns the cipher as uppercase hex without separators
    /// (for example bytes 0A 1B become "0A1B").
    /// </summary>
    private static string CommonEncryptApi(string plainText, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.DbEncryptionInitialVector)
    {
        if (!string.IsNullOrEmpty(plainText))
        {
            {
                var key = PadKeyWithZeros(GetResourceKey(privateKeyType));
                var cipher = CryptoHelper.EncryptStringToBytes(plainText, key, new byte[16]);
                return BitConverter.ToString(cipher).Replace("-", "");
            }            
        }
        return plainText;
    }
    
    private static string CommonDecryptApi(byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType= CryptoHelper.PrivateKeyType.DbEncryptionInitialVector)
    {
        // Accepts only whole 16-byte blocks: 32 bytes are decrypted, while 20 bytes or 0 bytes
        // give null.
        if (cipher != null && cipher.Length % 16 == 0 && cipher.Length >= 16) // 128-bit (16-byte) blocks
        {
            var key = PadKeyWithZeros(GetResourceKey(privateKeyType));
            var plainText = CryptoHelper.DecryptStringFromBytes(cipher, key, new byte[16]);

            // Trim removes NUL characters from both ends of the decrypted text.
            return plainText.Trim('\0');
        }

        return null;
    }

    /// <summary>
    /// Encrypts the given input string to a byte array using the provided key.
    /// </summary>
    /// <param name="plainText">The string to encrypt. If null or empty, the method returns null.</param>
    /// <returns>The encrypted data as a byte array.</returns>
    public static byte[] EncryptToByteArray(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return null;
        }
        var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DbEncryptionKey));
        // This path uses CryptoHelper.Encrypt with DbEncryptionKey and passes no IV, unlike the
        // hex helpers above.
        var cipher = CryptoHelper.Encrypt(plainText, key);
        return cipher;
    }    
    /// <summary>
    /// Same cipher as EncryptToByteArray, returned as base64. Null or empty input gives null.
    /// </summary>
    public static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return null;
        }
        var cipher = EncryptToByteArray(plainText);
        if (cipher != null)
        {
            return Convert.ToBase64String(cipher);
        }
        return null;
    }

    /// <summary>
    /// Decrypts the given cipher (byte array) and returns the original plain text as a byte array.
    /// </summary>
    /// <param name="cipher">The byte array containing the encrypted data.</param>
    /// <returns>The decrypted data as a byte array, or null if cipher is null.</returns>
    public static byte[] DecryptToByteArray(byte[] cipher)
    {
        if (cipher != null)
        {
            var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DbEncryptionKey));
            var resultBytes = CryptoHelper.Decrypt(cipher, key);
            return resultBytes;

        }
        return null;
    }    
    public static string Decrypt(byte[] cipher)
    {
        return DecryptToString(cipher);
    }

    /// <summary>
    /// Decrypt forwards here. It uses the same DbEncryptionKey as EncryptToByteArray and returns
    /// null for a null cipher.
    /// </summary>
    public static string DecryptToString(byte[] cipher)
    {
        if (cipher != null)
        {
            var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DbEncryptionKey));
            return CryptoHelper.DecryptToString(cipher, key);
        }
        return null;
    }

    /// <summary>
    /// Reverses Encrypt: base64 text goes to bytes, the bytes are decrypted, and the result is read
    /// as UTF-8 with NULs trimmed.
    /// </summary>
    public static string DecryptCypherText(string cipherText)
    {
        if(string.IsNullOrEmpty(cipherText))
        {
            return null;
        }
        try
        {
            var cypherData = Convert.FromBase64String(cipherText);
            var resultBytes = DecryptToByteArray(cypherData);
            if (resultBytes != null && resultBytes.Length > 0)
            {
                // Convert the byte array to a string using UTF8 encoding and trim null characters
                return Encoding.UTF8.GetString(resultBytes)?.Trim('\0');
            }
        }
        catch (Exception)
        {
            // If the text is not valid base64 or decryption throws, the caller gets the input
            // string back unchanged. An empty decryption result gives null instead.
            return cipherText;
        }
        return null;
    }
    
    /// <summary>
    /// Builds a zero-filled buffer of the given size and copies the key's UTF-8 bytes into its
    /// start, copying one byte per character of the key. A null key leaves the buffer untouched,
    /// and a key longer than the buffer makes Array.Copy throw.
    /// </summary>
    private static byte[] PadKeyWithZeros(string key, int size = 32)
    {
        var iv = new byte[size];
        if (key != null)
        {
            Array.Copy(Encoding.UTF8.GetBytes(key), iv, key.Length);
        }
        return iv;
    }

    /// <summary>
    /// Loads the key list under the lock only while the dictionary is empty. The lookup after the
    /// lock returns null for any type the list did not contain.
    /// </summary>
    public static string GetResourceKey(CryptoHelper.PrivateKeyType type)
    {
        // Lock the access to prevent race condition
        lock (_cachedKeyInfo)
        {
            if (_cachedKeyInfo.Count == 0)
            {
                LoadAppKeys();
            }
        }
        if(_cachedKeyInfo.ContainsKey(type))
        {
            return _cachedKeyInfo[type];
        }
        return null;
    }

    /// <summary>
    /// Produces the same hex format as CommonEncryptApi, but keyed with DbEncryptionKey rather than
    /// the default initial-vector entry.
    /// </summary>
    public static string EncryptCredential(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return plainText;
        }
        
        return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.DbEncryptionKey);
    }
    /// <summary>
    /// Expects the raw cipher bytes, so hex produced by EncryptCredential has to be converted back
    /// to bytes first. Input of the wrong length gives null.
    /// </summary>
    public static string DecryptCredential(byte[] cipher)
    {
        return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.DbEncryptionKey);
    }
    public static string EncodeWmsPlusLicense(string plainText)
    {
        // Converts the plain text to a salted plain text and encrypts it with the default key,
        // returning the cipher as hex characters.
        //
        // The license data string must differ every time it is converted, but the encryption gives the same
        // cipher for the same data. To break repeated patterns, a random character is inserted after every
        // 15 characters of the license data.
        //
        if (!string.IsNullOrEmpty(plainText))
        {
            var saltedPlainText = string.Empty;
            // The plain text is split into 15-character chunks, and one random byte is drawn per
            // chunk, so a salt character follows every chunk, including the last.
            var result = new List<string>(CryptoHelper.Split(plainText, 15));
            var randomBytes = new byte[result.Count];
            RandomNumberGenerator.Fill(randomBytes);
            var index = 0;
            foreach (var chunk in result)
            {
                // One random char between '0' and 'y'
                var extraData = (char)(randomBytes[index++] % 74 + 48);
                saltedPlainText = saltedPlainText + chunk + extraData;
            }
            // Uses the default DbEncryptionInitialVector key, which DecodeWmsPlusLicense must
            // match.
            return CommonEncryptApi(saltedPlainText);
        }
        return null;
    }
    
    public static string DecodeWmsPlusLicense(string licenseSignature)
    {
        string result = null;
        if (!string.IsNullOrEmpty(licenseSignature))
        {
            // Hex goes to bytes and is decrypted with the default key. A signature whose byte
            // count is not a multiple of 16 decrypts to null, and that null is what RemoveSalt
            // receives.
            var decryptedString = CommonDecryptApi(ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature));
            result = CryptoHelper.RemoveSalt(decryptedString);
        }
        return result;
    }
    
    public static string DecryptDefaultAdminPassword(byte[] cipher)
    {
        return CommonDecryptApi(cipher);
    }

    /// <summary>
    /// Returns a 64-character lowercase hex HMAC-SHA256 of the UTF-8 text, keyed with the padded
    /// DbEncryptionInitialVector entry.
    /// </summary>
    private static string HashString(string text)
    {
        var textBytes = Encoding.UTF8.GetBytes(text);

        using (var hash = new HMACSHA256(PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DbEncryptionInitialVector))))
        {
            var hashBytes = hash.ComputeHash(textBytes);
            var hashString = BitConverter.ToString(hashBytes);
            return hashString.Replace("-", "").ToLower();
        }
    }

    /// <summary>
    /// Returns the current tick count, so the value differs on each call.
    /// </summary>
    private static string GetNonWindowsFingerprint()
    {
        return $"{DateTime.Now.Ticks}";
    }

    /// <summary>
    /// Older fingerprint form. On Windows it is the HMAC of MachineGuid alone, or of an empty
    /// string when the value is absent. Elsewhere it is the raw tick string, without hashing.
    /// </summary>
    private static string GetMachineFingerprintObsolete()
    {
        string uniqueIdentifier = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            uniqueIdentifier = GetNonWindowsFingerprint();
        }
        else
        {
            // Get Windows MachineGuid
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string? machineGuid = key?.GetValue("MachineGuid")?.ToString();
                uniqueIdentifier = HashString(machineGuid ?? string.Empty);
            }
        }
        return uniqueIdentifier;
    }
    /// <summary>
    /// Accepts an ID that equals the current fingerprint, the older MachineGuid-only form, or the
    /// value from GetInstallationId.
    /// </summary>
    public static bool IsInstallationIdMatched(string installationId)
    {
        return  installationId == GetMachineFingerprint() || installationId == GetMachineFingerprintObsolete() || installationId == GetInstallationId();
    }

    /// <summary>
    /// Same as IsInstallationIdMatched but without the current fingerprint, so only the earlier ID
    /// forms count.
    /// </summary>
    public static bool IsPreviousGeneratedInstallationId(string installationId)
    {
        return installationId == GetMachineFingerprintObsolete() || installationId == GetInstallationId();
    }

    /// <summary>
    /// Holds the Windows fingerprint once it has been computed. An empty string means it has not
    /// been computed yet.
    /// </summary>
    static string _cachedFingerprint;
    public static string GetMachineFingerprint()
    {   
        if (!OperatingSystem.IsWindows())
        {
            // On non-Windows systems the result is neither cached nor stable, because it hashes
            // the current ticks on each call.
            return HashString(GetNonWindowsFingerprint());
        }
        if (string.IsNullOrEmpty(_cachedFingerprint))
        {
            // Get Windows MachineGuid (registry is fast)
            string machineGuid;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            
            // Get hardware IDs with optimized WMI
            string motherboardSerial = GetWmiValueOptimized("Win32_BaseBoard", "SerialNumber");
            string cpuId = GetWmiValueOptimized("Win32_Processor", "ProcessorId");
            
            // Combine hardware IDs and hash them
            _cachedFingerprint = HashString($"{machineGuid}|{motherboardSerial}|{cpuId}");
        }

        return _cachedFingerprint;
    }
    /// <summary>
    /// Created and connected on first use inside GetWmiValueOptimized, under WmiLock, and reused by
    /// later queries.
    /// </summary>
    static ManagementScope _cachedScope;

    /// <summary>
    /// Keeps all but the last digit and changes that digit by one, wrapping around. "1234" gives
    /// decoy "1233" and new "1235". "1230" gives decoy "1239" and new "1231". Both results come
    /// back as hex from EncryptCredential.
    /// </summary>
    public static (string decoyPin, string newPin) GetDuressPinCodes(string PinCode)
    {
        if (!string.IsNullOrEmpty(PinCode))
        {
            // long.Parse throws on non-digit text or on values beyond the long range.
            var lastCharacter = long.Parse(PinCode)%10;
            var decoyPin = PinCode.Substring(0, PinCode.Length - 1);
            var newPin = PinCode.Substring(0, PinCode.Length - 1);
            decoyPin += (lastCharacter == 0? "9": $"{lastCharacter - 1}");
            newPin += (lastCharacter == 9 ? "0" : $"{lastCharacter + 1}");
            var decoyPinEncrypted = EncryptCredential(decoyPin.ToString());
            var newPinEncrypted = EncryptCredential(newPin.ToString());
            return (decoyPinEncrypted, newPinEncrypted);
        }
        return (null, null);
    }

    /// <summary>
    /// Queries one property of one WMI class and returns the first non-blank value found. No
    /// instances, blank values, a timeout or any exception all give an empty string.
    /// </summary>
    private static string GetWmiValueOptimized(string wmiClass, string property)
    {
        try
        {
            lock (WmiLock) // WMI is not thread-safe, so use a lock to ensure only one thread accesses it at a time
            {
                // Reuse the ManagementScope
                _cachedScope ??= new ManagementScope(@"\\.\root\cimv2");

                if (!_cachedScope.IsConnected)
                {
                    _cachedScope.Connect();
                }

                using (var searcher = new ManagementObjectSearcher(_cachedScope, new ObjectQuery($"SELECT {property} FROM {wmiClass}")))
                {
                    // Set an imposed timeout to prevent long blocking calls
                    searcher.Options.Timeout = TimeSpan.FromSeconds(5);

                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var value = obj[property]?.ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return string.Empty;
    }

}
