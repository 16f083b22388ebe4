/*
 * Holds application keys and uses them to encrypt, decrypt and hash strings for credentials,
 * license text, installation ids and duress PINs. The first GetResourceKey call fills the static
 * _cachedKeyInfo cache through LoadAppKeys, which decrypts a JSON key list from two resource
 * strings and adds a derived runtime key built from the app settings. Every public operation then
 * looks up its key by PrivateKeyType and pads it to 32 bytes with PadKeyWithZeros before calling
 * CryptoHelper. Credential and license methods produce uppercase hex and read it back as bytes,
 * while Encrypt and DecryptCypherText use Base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// One entry of the decrypted key list; LoadAppKeys stores Content under Key in the cache, and
    /// a later entry with the same Key replaces an earlier one.
    /// </summary>
    class KeyInfo
    {
        /// <summary>
        /// Parsed from a camelCase enum name, because LoadAppKeys registers a
        /// JsonStringEnumConverter with a camelCase naming policy.
        /// </summary>
        public CryptoHelper.PrivateKeyType Key { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// Root object of the decrypted JSON; a missing or null KeyList leaves the key cache empty, so
    /// GetResourceKey tries loading again on its next call.
    /// </summary>
    class KeyInfoJson
    {
        public IList<KeyInfo> KeyList { get; set; }
    }

    class CryptoPrivate
    {
        #region implementation

        /// <summary>
        /// Loads the application keys from the embedded resources.
        /// </summary>
        private static void LoadAppKeys()
        {
            string builtDateKey = ResourceAccessor.Instance.GetString("BuiltDate");
            string appImageBase64 = ResourceAccessor.Instance.GetString("AppImage");
            byte[] cipherarray = Convert.FromBase64String(appImageBase64);
            // The BuiltDate string is copied into a fixed 32-byte buffer to form the key for the
            // key list; if that resource is null nothing is cached and every key lookup returns
            // null.
            byte[] builtDate = new byte[32];
            if (builtDateKey != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(builtDateKey), builtDate, builtDateKey.Length);
                // The decrypted text still carries salt, which RemoveSalt strips before the JSON
                // is parsed.
                string cipherjson = CryptoHelper.DecryptStringFromBytes(cipherarray, builtDate, new byte[16]);
                string jsonString = CryptoHelper.RemoveSalt(cipherjson);
                JsonSerializerOptions options = new JsonSerializerOptions();
                options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
                KeyInfoJson keyInfo = JsonSerializer.Deserialize<KeyInfoJson>(jsonString, options);
                if (keyInfo != null && keyInfo.KeyList != null)
                {
                    foreach (var ki in keyInfo.KeyList)
                    {
                        _cachedKeyInfo[ki.Key] = ki.Content;
                    }
                    //create the runtime Encryption key suffix 16 + the common key
                    string runTimeKey = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // Uses the indexer rather than TryGetValue, so a key list without a CommonKey
                    // entry throws KeyNotFoundException here, after the other entries are already
                    // cached.
                    string imageKey = _cachedKeyInfo[CryptoHelper.PrivateKeyType.CommonKey];
                    // Only the last 16 characters of the settings key are kept, and shorter keys
                    // are used whole. Example: the 20-character key "ABCDEFGHIJKLMNOPQRST" gives
                    // index 4 and "EFGHIJKLMNOPQRST".
                    if (runTimeKey.Length > 16)
                    {
                        int index = runTimeKey.Length - 16;
                        runTimeKey = runTimeKey.Substring(index, 16);
                    }
                    // The derived key is the suffix, an underscore, then the common key, and it
                    // must still fit the 32 bytes that PadKeyWithZeros allocates when the key is
                    // used.
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.RuntimeApplicationImageKey] = $"{runTimeKey}_{imageKey}";
                }
            }
        }

        /// <summary>
        /// Simple Encryption using a resource key
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        private static string CommonEncryptApi(string plainText,  CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.CommonKey)
        {
            // Null or empty input is returned as is, so no key is loaded for it.
            if(string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            string commonKey = GetResourceKey(privateKeyType);
            byte[] keyarray = PadKeyWithZeros(commonKey);
            byte[] cipherbytes = CryptoHelper.EncryptStringToBytes(plainText, keyarray, new byte[16]);
            // Cipher bytes become uppercase hex with the dashes removed; for example, bytes
            // 0x0A,0xFF give "0AFF". DecodeWmsPlusLicense turns such text back into bytes before
            // decrypting.
            string cipherString = BitConverter.ToString(cipherbytes).Replace("-", "");
            return cipherString;
        }

        /// <summary>
        /// Simple Decrypt using a resource key
        /// </summary>
        /// <param name="cipher"></param>
        /// <returns></returns>
        private static string CommonDecryptApi(byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.CommonKey)
        {
            // Input must be a non-empty whole number of 16-byte blocks, such as 32 or 48 bytes;
            // anything else, including null, returns null without decrypting.
            if (cipher != null && cipher.Length % 16 == 0 && cipher.Length >= 16)
            {
                string commonKey = GetResourceKey(privateKeyType);
                byte[] keyarray = PadKeyWithZeros(commonKey);
                string plainText = CryptoHelper.DecryptStringFromBytes(cipher, keyarray, new byte[16]);
                // Trim removes NUL characters from both ends of the decrypted text.
                return plainText.Trim('\0');
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Encrypts with the derived RuntimeApplicationImageKey through CryptoHelper.Encrypt;
        /// DecryptToByteArray and DecryptToString read its output back.
        /// </summary>
        public static byte[] EncryptToByteArray(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }
            string runtimeKey = GetResourceKey(CryptoHelper.PrivateKeyType.RuntimeApplicationImageKey);
            byte[] keyarray = PadKeyWithZeros(runtimeKey);
            return CryptoHelper.Encrypt(plainText, keyarray);
        }

        /// <summary>
        /// Base64 wrapper over EncryptToByteArray; DecryptCypherText is the matching reader.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }
            byte[] cipher = EncryptToByteArray(plainText);
            if (cipher != null)
            {
                return Convert.ToBase64String(cipher);
            }
            return null;
        }

        public static byte[] DecryptToByteArray(byte[] cipher)
        {
            if (cipher != null)
            {
                string runtimeKey = GetResourceKey(CryptoHelper.PrivateKeyType.RuntimeApplicationImageKey);
                byte[] keyarray = PadKeyWithZeros(runtimeKey);
                return CryptoHelper.Decrypt(cipher, keyarray);
            }
            return null;
        }

        public static string Decrypt(byte[] cipher)
        {
            return DecryptToString(cipher);
        }

        public static string DecryptToString(byte[] cipher)
        {
            if (cipher != null)
            {
                string runtimeKey = GetResourceKey(CryptoHelper.PrivateKeyType.RuntimeApplicationImageKey);
                byte[] keyarray = PadKeyWithZeros(runtimeKey);
                return CryptoHelper.DecryptToString(cipher, keyarray);
            }
            return null;
        }


        /// <summary>
        /// Reverses Encrypt: Base64 text becomes bytes, which are decrypted with the runtime key,
        /// read as UTF-8 and trimmed of NULs.
        /// </summary>
        public static string DecryptCypherText(string cipherText)
        {
            if (!string.IsNullOrEmpty(cipherText))
            {
                try
                {
                    byte[] cipher = Convert.FromBase64String(cipherText);
                    byte[] plain = DecryptToByteArray(cipher);
                    // A null or empty decryption result falls through to return null.
                    if (plain != null && plain.Length > 0)
                    {
                        string plaintText = Encoding.UTF8.GetString(plain);
                        return plaintText?.Trim('\0');
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as input that is not Base64, returns the input unchanged,
                    // so text that was never encrypted passes through as it is.
                    return cipherText;
                }
            }
            return null;
        }


        /// <summary>
        /// Shared by every caller and also used as the lock object in GetResourceKey; LoadAppKeys
        /// fills it on first use, and the lock covers only that load.
        /// </summary>
        private static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = new Dictionary<CryptoHelper.PrivateKeyType, string>();

        /// <summary>
        /// Copies the key's UTF-8 bytes into the start of a zeroed buffer of size bytes; the key
        /// must not be longer than size, and a null key leaves the buffer untouched.
        /// </summary>
        private static byte[] PadKeyWithZeros(string key,int size = 32)
        {
            byte[] keyarray = new byte[size];
            if (key != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(key), keyarray, key.Length);
            }
            return keyarray;
        }

        public static string GetResourceKey(CryptoHelper.PrivateKeyType type)
        {
            lock (_cachedKeyInfo)
            {
                // An empty cache means nothing has loaded yet, so a load that adds no entries is
                // tried again on the next call; an exception from LoadAppKeys reaches the caller.
                if (_cachedKeyInfo.Count == 0)
                {
                    LoadAppKeys();
                }
            }
            // An unknown type yields null rather than throwing.
            if (_cachedKeyInfo.ContainsKey(type))
            {
                return _cachedKeyInfo[type];
            }
            return null;
        }

        /// <summary>
        /// Encrypts the credential.
        /// </summary>
        /// <param name="plainText">The plain text.</param>
        /// <returns>System.String.</returns>
        public static string EncryptCredential(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            // Uses the runtime-derived key and hex output; DecryptCredential expects those hex
            // digits already converted to bytes.
            return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.RuntimeApplicationImageKey);
        }

        /// <summary>
        /// Decrypts the credential.
        /// </summary>
        /// <param name="cipher">The cipher bytes.</param>
        /// <returns>System.String.</returns>
        public static string DecryptCredential(byte[] cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.RuntimeApplicationImageKey);
        }

        /// <summary>
        /// Encodes the license split into chunks of 15.
        /// </summary>
        /// <param name="plainText">The license text.</param>
        /// <returns>System.String.</returns>
        public static string EncodeWmsPlusLicense(string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                Random rand = new Random();
                string customKey = string.Empty;
                var keys = CryptoHelper.Split(plainText, 15);
                foreach (var k in keys)
                {
                    // One random character with a code from 48 to 121 is appended after each
                    // piece. Example: if Split returns "ABCDEFGHIJKLMNO" and "PQ" for 17
                    // characters, the result is those 15 characters, one random character, "PQ"
                    // and another random character, 19 in all.
                    char[] chars = new char[] { (char)(rand.Next(74) + 48) };
                    var salt = new string(chars);
                    customKey += k;
                    customKey += salt;
                }
                // Encrypted with CommonKey rather than the runtime key, so the hex text does not
                // depend on the settings key.
                var encoded_text = CommonEncryptApi(customKey, CryptoHelper.PrivateKeyType.CommonKey);
                return encoded_text;
            }
            return null;
        }

        public static string DecodeWmsPlusLicense(string licenseSignature)
        {
            string plainText = null;
            if (!string.IsNullOrEmpty(licenseSignature))
            {
                // The stored signature is hex text from EncodeWmsPlusLicense; decryption uses the
                // default CommonKey, and RemoveSalt receives the result, which is null when the
                // bytes are not whole 16-byte blocks.
                byte[] storedKey = ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature);
                var fullkey = CommonDecryptApi(storedKey);
                plainText = CryptoHelper.RemoveSalt(fullkey);
            }
            return plainText;
        }

        /// <summary>
        /// Decrypts with CommonKey, the default of CommonDecryptApi.
        /// </summary>
        public static string DecryptDefaultAdminPassword(byte[] cipher)
        {
            return CommonDecryptApi(cipher);
        }

        /// <summary>
        /// Installation Id based on Machine Guid
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetInstallationId()
        {
            string machineGuid = string.Empty;
            // Off Windows the id is a hash of the current tick count, so it changes on each call.
            if (!OperatingSystem.IsWindows())
            {
                // On Linux/Docker, use a fallback fingerprint
                machineGuid = GetNonWindowsFingerprint();
            }
            else
            {
                // The Machine entry must hold exactly two comma-separated parts, a WMI class name
                // and a property name; any other shape returns null.
                var machineConfigText = GetResourceKey(CryptoHelper.PrivateKeyType.Machine);
                var macineSerialization = machineConfigText?.Split(',');
                if (macineSerialization == null || macineSerialization.Length != 2) return null;
                using (var managementClass = new System.Management.ManagementClass(macineSerialization[0]))
                {
                    var instances = managementClass.GetInstances();
                    // When there are several instances, the property of the last one wins.
                    foreach (var instance in instances)
                    {
                        machineGuid = (string)instance[macineSerialization[1]];
                    }
                }
            }
            // Both branches end in HashString, which gives 64 lowercase hex characters.
            var installlID = HashString(machineGuid);
            return installlID;
        }

        /// <summary>
        /// Computes the HMAC-SHA256 of the UTF-8 text, keyed by the padded CommonKey, and writes it
        /// as lowercase hex without dashes; 32 hash bytes give 64 characters.
        /// </summary>
        private static string HashString(string text)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] textBytes = encoding.GetBytes(text);
            string commonKey = GetResourceKey(CryptoHelper.PrivateKeyType.CommonKey);
            byte[] keyarray = PadKeyWithZeros(commonKey);
            using (var mac = new System.Security.Cryptography.HMACSHA256(keyarray))
            {
                var hash = mac.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hashString = BitConverter.ToString(hash).Replace("-", "").ToLower();
                return hashString;
            }
        }

        /// <summary>
        /// Returns the current DateTime.Now tick count as decimal text, so two calls give different
        /// values.
        /// </summary>
        private static string GetNonWindowsFingerprint()
        {
            string fingerprint = string.Empty;
            fingerprint = $"{DateTime.Now.Ticks}";
            return fingerprint;
        }

        /// <summary>
        /// Unlike GetInstallationId, the non-Windows branch returns the raw tick string without
        /// hashing it; on Windows the registry MachineGuid value is hashed.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            string machineGuid = string.Empty;
            if (!OperatingSystem.IsWindows())
            {
                // On Linux/Docker, use a fallback fingerprint
                machineGuid = GetNonWindowsFingerprint();
            }
            else
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    machineGuid = key?.GetValue("MachineGuid")?.ToString();
                    machineGuid = HashString(machineGuid);
                }
            }
            return machineGuid;
        }

        /// <summary>
        /// Derives two neighbouring PINs by moving only the last digit down and up by one, wrapping
        /// 0 to 9 and 9 to 0, and returns both encrypted with EncryptCredential. Example: "1234"
        /// gives "1233" and "1235", and "1230" gives "1239" and "1231".
        /// </summary>
        public static (string pin1, string pin2) GetDuressPinCodes(string PinCode)
        {
            if(!string.IsNullOrEmpty(PinCode))
            {
                // PinCode must be digits that fit a long, or long.Parse throws; only pin % 10 is
                // used from the parsed value.
                long pin = long.Parse(PinCode);
                long nextdigit = pin % 10;
                string n1 = PinCode.Substring(0, PinCode.Length - 1);
                string n2 = PinCode.Substring(0, PinCode.Length - 1);
                n1 += nextdigit == 0 ? "9" : $"{nextdigit-1}";
                n2 += nextdigit == 9 ? "0" : $"{nextdigit+1}";

                string cipherDuressPin1 = EncryptCredential(n1.ToString());
                string cipherDuressPin2 = EncryptCredential(n2.ToString());
                return (cipherDuressPin1, cipherDuressPin2);
            }
            // Null or empty input returns two nulls.
            return (null, null);
        }
    }
}
