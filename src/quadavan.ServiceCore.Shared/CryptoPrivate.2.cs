/*
 * Supplies key-based encryption, decryption and hashing. Keys live in a process-wide cache that
 * GetResourceKey fills on first use through LoadAppKeys. LoadAppKeys decrypts a resource blob with
 * a key taken from another resource string and parses the result as a JSON key list. It then adds
 * a runtime key built from the app settings and the TC_ENCRYPTION_KEY entry. Every helper pads the
 * chosen key to 32 bytes before calling CryptoHelper, so callers only choose the key type. License
 * strings are encoded with random filler characters, and the class also derives a machine
 * fingerprint and two neighbouring duress PINs.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using quadavan.CryptoHelperLibNet;
using quadavan.DeviceControls;

namespace quadavan.ServiceCore.Shared
{
    internal class CryptoPrivate
    {
        /// <summary>
        /// LoadAppKeys fills this while GetResourceKey holds its lock. An empty dictionary means
        /// the keys are not loaded yet.
        /// </summary>
        private static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = [];

        private static void LoadAppKeys()
        {
            // The BuiltDate string is copied into a 32-byte buffer and used as the key for the
            // AppImage blob. If the string is missing, the cache stays empty and loading is
            // retried on the next lookup.
            var key = ResourceAccessor.Instance.GetString("BuiltDate");

            var keyImage = Convert.FromBase64String(ResourceAccessor.Instance.GetString("AppImage"));
            byte[] resKey = new byte[32];
            if (key != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(key), resKey, key.Length);
                var jsonStr = CryptoHelper.RemoveSalt(CryptoHelper.DecryptStringFromBytes(keyImage, resKey, new byte[16]));

                var op = new JsonSerializerOptions();
                // Key types are read as camelCase enum names, and integer values are also
                // accepted.
                op.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
                var _keyInfoJson = JsonSerializer.Deserialize<KeyInfoJson>(jsonStr, op);
                if (_keyInfoJson != null && _keyInfoJson.KeyList != null)
                {
                    foreach (var _keyInfo in _keyInfoJson.KeyList)
                    {
                        _cachedKeyInfo[_keyInfo.Key] = _keyInfo.Content;
                    }
                    var encryptionKey = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // The indexer throws KeyNotFoundException if the loaded list has no
                    // TC_ENCRYPTION_KEY entry.
                    var salt = _cachedKeyInfo[CryptoHelper.PrivateKeyType.TC_ENCRYPTION_KEY];
                    // Only the last 16 characters of the settings key are kept; a 20-character
                    // key, for example, loses its first 4. The runtime key then becomes that text,
                    // an underscore and the TC key.
                    if (encryptionKey.Length > 16)
                    {
                        var srtIndex = encryptionKey.Length - 16;
                        encryptionKey = encryptionKey.Substring(srtIndex, 16);
                    }
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.RUNTIME_ENCRYPTION_KEY] = encryptionKey + "_" + salt;
                }
            }
        }

        /// <summary>
        /// Returns the ciphertext as uppercase hex with no separators. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string CommonEncryptApi(string plainText, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.TC_ENCRYPTION_KEY)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }

            byte[] resKey = PadKeyWithZeros(GetResourceKey(privateKeyType));
            byte[] iv = new byte[16];
            return BitConverter.ToString(CryptoHelper.EncryptStringToBytes(plainText, resKey, iv)).Replace("-", "");
        }

        private static string? CommonDecryptApi(byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.TC_ENCRYPTION_KEY)
        {
            // Only non-empty inputs whose length is a multiple of 16 bytes are decrypted, and
            // trailing NUL characters are trimmed from the result. Any other input gives null.
            if (cipher != null && (cipher.Length % 16) == 0 && cipher.Length >= 16)
            {
                byte[] resKey = PadKeyWithZeros(GetResourceKey(privateKeyType));
                byte[] iv = new byte[16];
                return CryptoHelper.DecryptStringFromBytes(cipher, resKey, iv).Trim('\0');
            }
            return null;
        }

        /// <summary>
        /// Uses the runtime key, unlike CommonEncryptApi, whose default is TC_ENCRYPTION_KEY.
        /// </summary>
        public static byte[]? EncryptToByteArray(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }
            return CryptoHelper.Encrypt(plainText, PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.RUNTIME_ENCRYPTION_KEY)));
        }

        public static string? Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            var cipherByte = EncryptToByteArray(plainText);
            if (cipherByte != null)
            {
                return Convert.ToBase64String(cipherByte);
            }
            return null;
        }

        public static byte[]? DecryptToByteArray(byte[] cipher)
        {
            if (cipher != null)
            {
                return CryptoHelper.Decrypt(cipher, PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.RUNTIME_ENCRYPTION_KEY)));
            }
            return null;
        }

        public static string? Decrypt(byte[] cipher)
        {
            return DecryptToString(cipher);
        }

        public static string? DecryptToString(byte[] cipher)
        {
            if (cipher != null)
            {
                return CryptoHelper.DecryptToString(cipher, PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.RUNTIME_ENCRYPTION_KEY)));
            }
            return null;
        }

        /// <summary>
        /// Expects base64 of data encrypted with the runtime key. If decoding or decryption throws,
        /// the input is returned unchanged. Empty input, or an empty decrypted result, gives null.
        /// </summary>
        public static string? DecryptCypherText(string cipherText)
        {
            if (!string.IsNullOrEmpty(cipherText))
            {
                try
                {
                    var buff = Convert.FromBase64String(cipherText);
                    var plainText = DecryptToByteArray(buff);
                    if (plainText != null && plainText.Length > 0)
                    {
                        return Encoding.UTF8.GetString(plainText)?.Trim('\0');
                    }
                }
                catch (Exception)
                {
                    return cipherText;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the key's UTF-8 bytes into the start of a fresh size-byte array and leaves the
        /// remaining bytes zero. The key must fit within size bytes, or Array.Copy throws.
        /// </summary>
        private static byte[] PadKeyWithZeros(string key, int size = 32)
        {
            var result = new byte[size];
            if (key != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(key), result, key.Length);
            }

            return result;
        }

        /// <summary>
        /// The count check and the load run under a lock on the cache, so only one thread performs
        /// the load. A key type that is absent from the cache gives null.
        /// </summary>
        public static string? GetResourceKey(CryptoHelper.PrivateKeyType type)
        {
            lock (_cachedKeyInfo)
            {
                if (_cachedKeyInfo.Count == 0)
                {
                    LoadAppKeys();
                }
            }

            return _cachedKeyInfo.ContainsKey(type) ? _cachedKeyInfo[type] : null;
        }

        /// <summary>
        /// Produces hex output with the runtime key. DecryptCredential reverses it once the caller
        /// has turned the hex back into bytes.
        /// </summary>
        public static string EncryptCredential(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.RUNTIME_ENCRYPTION_KEY);
        }
        public static string? DecryptCredential(byte[] cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.RUNTIME_ENCRYPTION_KEY);
        }

        /// <summary>
        /// One random character with a code from 48 to 121 is appended after each piece returned by
        /// CryptoHelper.Split(plainText, 15). The result is then encrypted with TC_ENCRYPTION_KEY.
        /// DecodeWmsPlusLicense reverses this with hex decoding, CommonDecryptApi and
        /// CryptoHelper.RemoveSalt.
        /// </summary>
        public static string? EncodeWmsPlusLicense(string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                var random = new Random();
                var noisyPlainText = string.Empty;
                var splitPlainText = CryptoHelper.Split(plainText, 15);
                foreach (var text in splitPlainText)
                {
                    var rndLetter = new string((char)(random.Next(74) + 48), 1);
                    noisyPlainText += text + rndLetter;
                }
                return CommonEncryptApi(noisyPlainText);
            }
            return null;
        }

        public static string? DecodeWmsPlusLicense(string? licenseSignature)
        {
            string? licenseId = null;
            if (!string.IsNullOrEmpty(licenseSignature))
            {
                // Invalid hex gives a null array, which CommonDecryptApi turns into null before it
                // reaches RemoveSalt.
                var arr = ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature);
                licenseId = CryptoHelper.RemoveSalt(CommonDecryptApi(arr));
            }
            return licenseId;
        }

        /// <summary>
        /// Uses the default TC_ENCRYPTION_KEY rather than the runtime key.
        /// </summary>
        public static string? DecryptDefaultAdminPassword(byte[] cipher)
        {
            //for default admin password
            return CommonDecryptApi(cipher);
        }

        /// <summary>
        /// Computes an HMAC-SHA256 of the UTF-8 bytes of text, keyed with the padded
        /// TC_ENCRYPTION_KEY, and returns it as 64 lowercase hex characters.
        /// </summary>
        private static string? HashString(string? text)
        {
            var encoding = new ASCIIEncoding();
            byte[] textBytes = encoding.GetBytes(text);
            byte[] keyBytes = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.TC_ENCRYPTION_KEY));
            using var hash = new HMACSHA256(keyBytes);
            var result = hash.ComputeHash(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToString(result).Replace("-", "").ToLower();
        }

        private static string GetNonWindowsFingerprint()
        {
            return $"{DateTime.Now.Ticks}";
        }

        /// <summary>
        /// On Windows, hashes the registry MachineGuid value through HashString. On other systems,
        /// GetNonWindowsFingerprint supplies the value.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            var machineFingerprint = string.Empty;

            if (!OperatingSystem.IsWindows())
            {
                machineFingerprint = GetNonWindowsFingerprint();
            }
            else
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = key?.GetValue("MachineGuid")?.ToString();

                machineFingerprint = HashString(machineGuid);
            }

            return machineFingerprint;
        }

        /// <summary>
        /// PinCode must be all digits, or long.Parse throws. The last digit is stepped down and up
        /// with wrap-around: 1230 gives 1239 and 1231, and 5679 gives 5678 and 5670. Both results
        /// are encrypted with EncryptCredential.
        /// </summary>
        public static (string?, string?) GetDuressPinCodes(string? PinCode)
        {
            if (!String.IsNullOrEmpty(PinCode))
            {
                var lastDigit = long.Parse(PinCode) % 10;
                var initDigit = PinCode.Substring(0, PinCode.Length - 1);
                var prevNum = initDigit + (lastDigit == 0 ? 9 : lastDigit - 1);
                var nextNum = initDigit + (lastDigit == 9 ? 0 : lastDigit + 1);
                var duressPin1 = EncryptCredential(prevNum.ToString());
                var duressPin2 = EncryptCredential(nextNum.ToString());
                return (duressPin1, duressPin2);
            }
            return (null, null);

        }
    }
}
