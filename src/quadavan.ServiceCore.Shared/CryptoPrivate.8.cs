/*
 * Keeps a lazily loaded, process-wide table of named secret strings and uses them as symmetric
 * keys for encrypting and decrypting credentials, licence text and other values. The first
 * GetResourceKey call decrypts an embedded resource into JSON, caches each key it lists, and
 * derives DatabaseCryptKey from the runtime encryption setting plus ResourceKey. The public
 * encrypt and decrypt methods fetch a key through GetResourceKey, pad it to 32 bytes with
 * PadKeyWithZeros and hand it to CryptoHelper. Credential helpers use DatabaseCryptKey, while the
 * licence and default-admin-password helpers use ResourceKey.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Abp.Dependency;
using Abp.Resources.Embedded;
using Abp.Reflection.Extensions;
using Abp.Configuration.Startup;
using System.Text.Json;
using System.Text.Json.Serialization;
using Abp.Organizations;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// One entry of the decrypted key list: Key picks the cache slot that Content fills, and with
    /// the converter in LoadAppKeys it may be written as a camel-case name or an integer.
    /// </summary>
    internal class KeyInfo
    {
        public CryptoHelper.PrivateKeyType Key { get; set; }
        public string Content { get; set; }
    }
     /// <summary>
     /// Root of the decrypted JSON; with default serializer options the property names must match
     /// KeyList, Key and Content exactly, or the list stays null and nothing is cached.
     /// </summary>
     class KeyInfoJson
    {
        public IList<KeyInfo> KeyList { get; set; }
    }
    internal class CryptoPrivate
    {
        /// <summary>
        /// Shared by all threads and also used as the lock object for the lazy load. An empty
        /// dictionary means keys are not loaded, so a load that caches nothing is tried again on
        /// the next lookup.
        /// </summary>
        static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = new Dictionary<CryptoHelper.PrivateKeyType, string>();
        static void LoadAppKeys()
        {
            var builtDateKey = ResourceAccessor.Instance.GetString("BuiltDate");
            var appImageString = ResourceAccessor.Instance.GetString("AppImage");
            var appImage = Convert.FromBase64String(appImageString);
            // The front of this 32-byte key is filled from the BuiltDate resource; the remaining
            // bytes keep their default value.
            var key = new byte[32];
            if (builtDateKey != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(builtDateKey), key, builtDateKey.Length);
                // Decrypts with a 16-byte zero IV, and RemoveSalt is applied to the result before
                // it is parsed as JSON.
                var postCrypto = CryptoHelper.DecryptStringFromBytes(appImage, key, new byte[16]);
                var appKeyJsonString = CryptoHelper.RemoveSalt(postCrypto);

                JsonSerializerOptions options = new();
                // Lets enum values in the JSON arrive either as camel-case names or as plain
                // integers.
                options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
                var appKeys = JsonSerializer.Deserialize<KeyInfoJson>(appKeyJsonString, options);
                if (appKeys != null && appKeys.KeyList != null)
                {
                    // Cache the keys
                    foreach (var item in appKeys.KeyList)
                    {
                        // Indexer assignment, so a type listed twice keeps its last Content
                        // instead of throwing.
                        _cachedKeyInfo[item.Key] = item.Content;
                    }

                    //==> Create DatabaseKey = Runtime SQL Key + Fixed Resource Key
                    var runtimeEncryptionkey = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // Throws KeyNotFoundException when the list has no ResourceKey entry; the
                    // entries cached above then stay, so later lookups do not reload and find no
                    // DatabaseCryptKey.
                    var fixResourceKey = _cachedKeyInfo[CryptoHelper.PrivateKeyType.ResourceKey];
                    // Keeps only the last 16 characters: a 20-character key gives displayLength 4,
                    // and Substring(4, 16) returns characters 4 to 19. Shorter keys are used
                    // whole.
                    if (runtimeEncryptionkey.Length > 16)
                    {
                        var displayLength = runtimeEncryptionkey.Length - 16;
                        runtimeEncryptionkey = runtimeEncryptionkey.Substring(displayLength, 16);
                    }

                    // Runtime part, an underscore, then ResourceKey; PadKeyWithZeros can only copy
                    // it if it is at most 32 characters long.
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.DatabaseCryptKey] = $"{runtimeEncryptionkey}_{fixResourceKey}";
                }
            }
        }
        /// <summary>
        /// Returns null or empty input unchanged; otherwise encrypts with the chosen key and a
        /// 16-byte zero IV and returns uppercase hex without dashes, so bytes 0x0A 0xFF become
        /// "0AFF".
        /// </summary>
        private static string CommonEncryptApi(string plainText, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.ResourceKey)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;


            var paddedKeyFromSalt = PadKeyWithZeros(GetResourceKey(privateKeyType));

            var dataBytes = CryptoHelper.EncryptStringToBytes(plainText, paddedKeyFromSalt, new byte[16]);
            return BitConverter.ToString(dataBytes).Replace("-", "");

        }

        private static String CommonDecryptApi(byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.ResourceKey)
        {
            // Only a non-null cipher whose length is a positive multiple of 16 is decrypted; 20
            // bytes or an empty array yields null. NUL characters are stripped from both ends of
            // the result.
            if (cipher != null && cipher.Length % 16 == 0 && cipher.Length >= 16)
            {
                var paddedKeyFromSalt = PadKeyWithZeros(GetResourceKey(privateKeyType));
                return CryptoHelper.DecryptStringFromBytes(cipher, paddedKeyFromSalt, new byte[16]).Trim('\0');
            }
            return null;
        }

        /// <summary>
        /// Uses DatabaseCryptKey through CryptoHelper.Encrypt; null or empty text gives null, not
        /// an empty array. DecryptToByteArray and DecryptToString read its output with the same
        /// key.
        /// </summary>
        public static byte[] EncryptToByteArray(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DatabaseCryptKey));

            return CryptoHelper.Encrypt(plainText, key);
        }

        [Obsolete("Purpose deprecated.")]
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;
            // Base64 form of EncryptToByteArray's output, which is the form DecryptCypherText
            // accepts.
            var cipherBytes = EncryptToByteArray(plainText);
            if (cipherBytes != null)
            {
                return Convert.ToBase64String(cipherBytes);
            }
            return null;
        }


        public static byte[] DecryptToByteArray(byte[] cipher)
        {
            if (cipher != null)
            {
                var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DatabaseCryptKey));
                return CryptoHelper.Decrypt(cipher, key);
            }
            return null;
        }

        [Obsolete("Purpose deprecated.")]
        /// <summary>
        /// Decrypt to string. Use the consistant DecryptToString method name instead of Decrypt.
        /// </summary>
        /// <param name="cipher"></param>
        /// <returns></returns>
        public static String Decrypt(byte[] cipher)
        {
            return DecryptToString(cipher);
        }

        public static String DecryptToString(byte[] cipher)
        {
            if (cipher != null)
            {
                var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.DatabaseCryptKey));
                return CryptoHelper.DecryptToString(cipher, key);
            }
            return null;
        }

        /// <summary>
        /// Base64-decodes, decrypts with DatabaseCryptKey and reads UTF-8 with NULs trimmed; an
        /// empty result gives null.
        /// </summary>
        public static string DecryptCypherText(string cipherText)
        {
            if (!string.IsNullOrEmpty(cipherText))
            {
                try
                {
                    var base64Bytes = Convert.FromBase64String(cipherText);
                    var bytes = DecryptToByteArray(base64Bytes);
                    return bytes != null && bytes.Length > 0 ? Encoding.UTF8.GetString(bytes)?.Trim('\0') : null;
                }
                catch (Exception)
                {
                    // Any exception, such as text that is not Base64, returns the input as it
                    // came, so plain values pass through.
                    return cipherText;
                }

            }
            return null;
        }

        /// <summary>
        /// Copies the key's bytes to the front of a size-byte array with the rest left zero: "abc"
        /// fills bytes 0 to 2 and bytes 3 to 31 stay 0.
        /// </summary>
        private static byte[] PadKeyWithZeros(string key, int size = 32)
        {
            byte[] paddedKeyFromSalt = new byte[size];
            if (key != null)
                Array.Copy(Encoding.UTF8.GetBytes(key), paddedKeyFromSalt, key.Length);
            return paddedKeyFromSalt;
        }

        public static string GetResourceKey(CryptoHelper.PrivateKeyType type)
        {
            // Only one thread runs the load at a time; a thread that waited here finds the cache
            // filled and skips it. The lookup below runs after the lock is released.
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
            // A type missing from the loaded list gives null, as does every type when loading
            // cached nothing.
            return null;
        }
        /// <summary>
        /// Returns uppercase hex from CommonEncryptApi with DatabaseCryptKey; DecryptCredential
        /// takes bytes, so the hex must be turned back into bytes first.
        /// </summary>
        public static string EncryptCredential(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.DatabaseCryptKey);
        }


        public static String DecryptCredential(byte[] cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.DatabaseCryptKey);
        }
        [Obsolete("Purpose deprecated.")]
        public static string EncodeWmsPlusLicense(string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                Random rnd = new Random();
                string license = string.Empty;
                // After each piece from CryptoHelper.Split(plainText, 15) one random character is
                // appended; rnd.Next(74) yields 0 to 73, so that character runs from '0' up to
                // 'y'.
                foreach (var item in CryptoHelper.Split(plainText, 15))
                {
                    var passValue = new string((char)(rnd.Next(74) + '0'), 1);
                    license += item + passValue;
                }
                // Uses the ResourceKey default and returns hex, the form DecodeWmsPlusLicense
                // reads.
                return CommonEncryptApi(license);
            }
            return null;
        }
        [Obsolete("Purpose deprecated.")]
        public static string DecodeWmsPlusLicense(string licenseSignature)
        {
            string decryptedMessage = null;

            if (!string.IsNullOrEmpty(licenseSignature))
            {
                // Turns the hex back into bytes, decrypts with ResourceKey and passes the text
                // through CryptoHelper.RemoveSalt.
                var bytes = ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature);
                decryptedMessage = CryptoHelper.RemoveSalt(CommonDecryptApi(bytes));
            }
            return decryptedMessage;
        }

        public static string DecryptDefaultAdminPassword(byte[] cipher)
        {
            // Uses the ResourceKey default, unlike the credential methods, which use
            // DatabaseCryptKey.
            return CommonDecryptApi(cipher);
        }

        /// <summary>
        /// HMAC-SHA256 of the UTF-8 text keyed by the padded ResourceKey, returned as 64 lowercase
        /// hex characters.
        /// </summary>
        private static string HashString(string text)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            byte[] textBytes = encoding.GetBytes(text);
            var resourceKey = GetResourceKey(CryptoHelper.PrivateKeyType.ResourceKey);
            byte[] paddedKeyFromSalt = PadKeyWithZeros(resourceKey);

            using (HMACSHA256 hash = new HMACSHA256(paddedKeyFromSalt))
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
        }

        private static string GetNonWindowsFingerprint()
        {
            var sMacAddress = string.Empty;
            // The current tick count, so the value changes over time and is not tied to the
            // machine.
            return $"{DateTime.Now.Ticks}";
        }

        public static string GetMachineFingerprint()
        {

            string machineFingerprint = string.Empty;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Registry.LocalMachine' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            // On Windows the registry MachineGuid is hashed with HashString; other platforms get
            // the tick-based value.
            if (!OperatingSystem.IsWindows())
            {
                machineFingerprint = GetNonWindowsFingerprint();
            }
            else
            {
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    machineFingerprint = HashString(reg?.GetValue("MachineGuid")?.ToString());
                }
            }

#pragma warning restore CA1416 // Validate platform compatibility

            return machineFingerprint;
        }

        /// <summary>
        /// Derives two codes by moving only the last digit one step each way, wrapping at 0 and 9:
        /// "1234" gives "1233" and "1235", "1230" gives "1239" and "1231", "1239" gives "1238" and
        /// "1230". Both are returned encrypted by EncryptCredential.
        /// </summary>
        public static (string, string) GetDuressPinCodes(string PinCode)
        {
            if (!string.IsNullOrEmpty(PinCode))
            {
                // long.Parse throws on text that is not a number or lies beyond the long range;
                // only the last digit is used, and the prefix keeps any leading zeros because it
                // is cut from the string.
                long lastPinNumber = (long.Parse(PinCode) % 10);
                var preFixPincode = PinCode.Substring(0, PinCode.Length - 1);
                var prinCodeDup = PinCode.Substring(0, PinCode.Length - 1);
                var duressPreCode = preFixPincode + (lastPinNumber == 0 ? "9" : $"{lastPinNumber - 1}");
                prinCodeDup += lastPinNumber == 9 ? "0" : $"{lastPinNumber + 1}";
                var duressPreEncCode = EncryptCredential(duressPreCode.ToString());
                var duressPostEncCode = EncryptCredential(prinCodeDup.ToString());
                return (duressPreEncCode, duressPostEncCode);
            }
            return (null, null); // if pincode is empty, no additonal duress password
        }
    }
}
