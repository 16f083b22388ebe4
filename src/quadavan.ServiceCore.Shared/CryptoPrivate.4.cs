/*
 * Keeps a static cache of key strings by PrivateKeyType and builds every encrypt and decrypt call
 * on it. The cache is filled on the first GetResourceKey call: LoadAppKeys decrypts the embedded
 * "AppImage" resource with a key made from the "BuiltDate" resource and reads the JSON into
 * KeyInfoJson. Each operation fetches its key through GetResourceKey, places it in a 32-byte
 * buffer with PadKeyWithZeros, and passes it to CryptoHelper. Encrypt, Decrypt and their
 * byte-array forms use CryptoHelper.Encrypt/Decrypt with the EncryptionKeyConfigEnv key.
 * CommonEncryptApi and CommonDecryptApi use the string-to-bytes helpers with hex output, and the
 * credential, license, admin password and duress PIN helpers sit on top of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using quadavan.ServiceCommon.Helpers;

namespace quadavan.ServiceCore.Shared
{
    
    internal class CryptoPrivate
    {

        /// <summary>
        /// cached in memory
        /// </summary>
        private static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = new Dictionary<CryptoHelper.PrivateKeyType, string>();

        /// <summary>
        /// Fills _cachedKeyInfo. If the "BuiltDate" resource is null, nothing is added, so the
        /// cache stays empty and the next GetResourceKey call runs this again. The UTF-8 bytes of
        /// that string are copied into a zeroed 32-byte buffer that serves as the decryption key.
        /// </summary>
        static void LoadAppKeys()
        {
            var builtDate = ResourceAccessor.Instance.GetString("BuiltDate");
            var cipher = Convert.FromBase64String(ResourceAccessor.Instance.GetString("AppImage"));
            var builtByte = new byte[32];
            if (builtDate != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(builtDate), builtByte, builtDate.Length);
                // decrypt App.Image
                var appCipher = CryptoHelper.RemoveSalt(CryptoHelper.DecryptStringFromBytes(cipher, builtByte, new byte[16]));
                JsonSerializerOptions progOptions = new ();
                // Key values in the JSON are read as enum names in string form, under a camel-case
                // naming policy.
                progOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
                var keyInfo = JsonSerializer.Deserialize<KeyInfoJson>(appCipher, progOptions);
                if(keyInfo != null && keyInfo.KeyList != null)
                {
                    // Load cache
                    foreach (var item in keyInfo.KeyList)
                    {
                        // The indexer overwrites, so if a key type appears twice in the list, the
                        // later entry wins.
                        _cachedKeyInfo[item.Key] = item.Content;
                    }
                    // Additional encryption key for ClusterMember data
                    var k = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // This indexer throws KeyNotFoundException if the decoded list had no
                    // EncryptionKeyDefault entry.
                    var d = _cachedKeyInfo[CryptoHelper.PrivateKeyType.EncryptionKeyDefault];

                    // To get 16 characters lenght as encryptionKey
                    if (k.Length > 16)
                    {
                        // Keeps only the last 16 characters. For example, a 20-character key gives
                        // cnt = 4, and Substring(4, 16) drops the first four. Keys of 16
                        // characters or fewer are used whole.
                        var cnt = k.Length - 16;
                        k = k.Substring(cnt, 16);
                    }
                    // The derived key is the trimmed runtime key, then "_", then the default key.
                    // PadKeyWithZeros later copies it into a 32-byte buffer.
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.EncryptionKeyConfigEnv] = k + "_" + d;
                }
            
            }
        }

        /// <summary>
        /// Null or empty input is returned as it is. The cipher bytes are returned as uppercase hex
        /// without separators: BitConverter gives "0A-1B", and removing the dashes gives "0A1B".
        /// </summary>
        static string CommonEncryptApi(string plainText, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.EncryptionKeyDefault)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;
            var defaultAppEncryptionKey = PadKeyWithZeros(GetResourceKey(privateKeyType), 32);
            var cipher = CryptoHelper.EncryptStringToBytes( plainText, defaultAppEncryptionKey, new byte[16]);
            return BitConverter.ToString(cipher).Replace("-", "");
        }

        /// <summary>
        /// Returns null unless the input is at least 16 bytes long and a whole multiple of 16. For
        /// example, 32 bytes pass, while 20 or 8 do not. '\0' characters are trimmed from both ends
        /// of the decrypted text.
        /// </summary>
        static string  CommonDecryptApi(Byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.EncryptionKeyDefault)
        {
            if (cipher == null || cipher.Length % 16 != 0 || cipher.Length < 16)
                return null;
            var defaultAppEncryptionKey = PadKeyWithZeros(GetResourceKey(privateKeyType), 32);
            var str = CryptoHelper.DecryptStringFromBytes(cipher, defaultAppEncryptionKey, new byte[16]);
            return str.Trim(new char[] { '\0' });
        }

        /// <summary>
        /// Unlike CommonEncryptApi, this returns null rather than the input when the text is null
        /// or empty.
        /// </summary>
        public static byte[] EncryptToByteArray(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;
            var configEnvironmentEncryptionKey = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.EncryptionKeyConfigEnv), 32);
            return CryptoHelper.Encrypt(plainText, configEnvironmentEncryptionKey);
        }

        /// <summary>
        /// Base64 form of EncryptToByteArray. Empty input yields null, not an empty string.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if(string.IsNullOrEmpty(plainText)) return null;
            return Convert.ToBase64String(EncryptToByteArray(plainText));
        }

        public static byte[] DecryptToByteArray(byte[] cipher)
        {
            if (cipher == null) return null;
            var configEnvironmentEncryptionKey = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.EncryptionKeyConfigEnv), 32);
            return CryptoHelper.Decrypt(cipher, configEnvironmentEncryptionKey);
        }

        /// <summary>
        /// Same result as DecryptToString; it only forwards the call.
        /// </summary>
        public static string Decrypt(byte[] cipher)
        {
            return DecryptToString(cipher);
        }

        public static string DecryptToString(byte[] cipher)
        {
            if (cipher == null) return null;
            var configEnvironmentEncryptionKey = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.EncryptionKeyConfigEnv), 32);
            return CryptoHelper.DecryptToString(cipher, configEnvironmentEncryptionKey);
        }
        
        /// <summary>
        /// Expects Base64 text. It returns null when the input is empty or when the decrypted bytes
        /// are null or empty. Any exception, such as input that is not Base64 or fails to decrypt,
        /// returns the input unchanged.
        /// </summary>
        public static string DecryptCypherText(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            try
            {
                var plain = DecryptToByteArray(Convert.FromBase64String(cipherText));
                return (plain == null || plain.Length == 0) ? null : Encoding.UTF8.GetString(plain)?.Trim('\0');
            }
            catch (Exception)
            {
                return cipherText;
            }
        }

        /// <summary>
        /// The result is always exactly size bytes. For example, the key "abc" fills the first 3
        /// bytes, and the remaining 29 stay zero.
        /// </summary>
        static byte[] PadKeyWithZeros(string key, int size = 32)
        {
            byte[] array = new byte[size];

            if (key != null)
                Array.Copy(Encoding.UTF8.GetBytes(key), array, key.Length);
            return array;
        }

        // Retrieve key from the in-memory cache, loading it from the embedded resources on first use
        public static string GetResourceKey(CryptoHelper.PrivateKeyType type)
        {
            // The lock covers only the emptiness check and the load. Loading runs again whenever
            // the cache is still empty, for example after a load that added nothing.
            lock (_cachedKeyInfo)
            {
                if (_cachedKeyInfo.Count == 0)
                    LoadAppKeys();
            }
            // An unknown key type yields null rather than an exception.
            return _cachedKeyInfo.ContainsKey(type) ? _cachedKeyInfo[type] : null;
        }


        //////////////////////// START FOR INTERNAL APP //////////////////////////

        /// <summary>
        /// Encrypt a string with default appkey
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string EncryptCredential(string plainText)
        {
            // Uses the EncryptionKeyConfigEnv key with hex output. DecryptCredential needs the raw
            // cipher bytes, so callers holding the hex string must convert it back first.
            if (string.IsNullOrEmpty(plainText)) return plainText;
            return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.EncryptionKeyConfigEnv);
        }

        public static string DecryptCredential(Byte[] cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.EncryptionKeyConfigEnv);
        }

        /// <summary>
        /// Encrypts the WmsPlus License (string serial number)
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string EncodeWmsPlusLicense(string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                // After each piece returned by CryptoHelper.Split(plainText, 15), one random
                // character is appended. random.Next(74) yields 0 to 73, so the appended character
                // code lies from 48 to 121.
                Random random = new Random();
                // To skip the pattern with the length of 15
                string newText = string.Empty;
                foreach(var item in CryptoHelper.Split(plainText, 15))
                {
                    var s = new string((char)(random.Next(74) + 48) , 1);
                    newText += item + s;
                }
                return CommonEncryptApi(newText, CryptoHelper.PrivateKeyType.EncryptionKeyDefault);
            }

            return null;
        }

        /// <summary>
        /// Decrypts(Not actual) the Wms Plus license string (the cipher text is generated by the developer to create a license for the customer install)
        /// </summary>
        /// <param name="licenseSignature"></param>
        /// <returns></returns>
        public static string DecodeWmsPlusLicense(string licenseSignature)
        {
            // Reverses EncodeWmsPlusLicense: hex to bytes, decryption with the default key, then
            // CryptoHelper.RemoveSalt. Null or empty input yields null.
            string res = null;
            if (!string.IsNullOrEmpty(licenseSignature))
            {
                var cipher = ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature);
                var text = CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.EncryptionKeyDefault);
                res = CryptoHelper.RemoveSalt(text);
            }
            return res;
        }

        public static string DecryptDefaultAdminPassword(Byte[] cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.EncryptionKeyDefault);
        }

        /// <summary>
        /// Builds two PINs from the given one by changing only its last digit, one step down and
        /// one step up, with 0 and 9 wrapping. For example, "1234" gives "1233" and "1235", and
        /// "1230" gives "1239" and "1231". Both results are encrypted with EncryptCredential. Input
        /// that long.Parse cannot read throws FormatException.
        /// </summary>
        public static (string, string) GetDuressPinCodes(string PinCode)
        {
            if (!string.IsNullOrEmpty(PinCode))
            {
                long lastDigit = long.Parse(PinCode) % 10;
                string pin = PinCode.Substring(0, PinCode.Length - 1);
                string nextPin = PinCode.Substring(0, PinCode.Length - 1);
                string compareNumber = pin + (lastDigit == 0 ? "9" : $"{lastDigit - 1}");
                nextPin = nextPin + (lastDigit == 9? "0" :  $"{lastDigit + 1}");
                var duressPin = EncryptCredential(compareNumber.ToString());
                var nextDuressPin = CryptoPrivate.EncryptCredential(nextPin.ToString());
                return (duressPin, nextDuressPin);
            }
            return (null, null);
        }
    }
}
