/*
 * Holds the application's symmetric keys and the helpers that use them. On the first key lookup,
 * LoadAppKeys decrypts an embedded resource and parses its JSON key list into a static cache. It
 * then derives an AccessKey entry from a runtime setting plus the A10 key. The encrypt and decrypt
 * methods fetch their key by type through GetResourceKey and pad it to 32 bytes. Other helpers
 * build and compare machine fingerprints (registry GUID plus WMI board and processor ids,
 * HMAC-hashed with the A10 key), encode license strings and derive neighbouring PIN codes. The key
 * cache, fingerprint and WMI scope are static, so all callers share them.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Shared
{
    internal class KeyInfo
    {
        public CryptoHelper.PrivateKeyType Key { get; set; }

        public string? Content { get; set; }
    }

    internal class KeyInfoJson
    {
        public IList<KeyInfo>? KeyList { get; set; }
    }
    internal partial class CryptoPrivate
    {
        /// <summary>
        /// LoadAppKeys fills this and GetResourceKey reads it; it is also the lock object. While it
        /// is empty, every lookup tries the load again.
        /// </summary>
        private static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = [];
        /// <summary>
        /// Windows fingerprint, set by the first GetMachineFingerprint call; HashString always
        /// returns 64 hex characters, so once set it is never empty.
        /// </summary>
        private static string? _cachedFingerprint;
        private static readonly object WmiLock = new object();
        /// <summary>
        /// Connection to the local root\cimv2 WMI namespace. It is created and connected lazily
        /// under WmiLock and reused by later queries.
        /// </summary>
        private static ManagementScope? _cachedScope;

        /// <summary>
        /// Called only from GetResourceKey while it holds the cache lock. The 32-byte buffer named
        /// iv goes in the key position, matching CommonDecryptApi's argument order, and a zeroed
        /// 16-byte array goes in the IV position.
        /// </summary>
        private static void LoadAppKeys()
        {
            var buildDate = ResourceAccessor.Instance.GetString("BuiltDate");
            var AppImageBytes = Convert.FromBase64String(ResourceAccessor.Instance.GetString("AppImage"));
            byte[] iv = new byte[32];
            if (buildDate != null)
            {
                // BuiltDate must be at most 32 characters or Array.Copy throws; the copy length
                // counts characters, which equals the byte count only for ASCII text.
                Array.Copy(Encoding.UTF8.GetBytes(buildDate), iv, buildDate.Length);
                var d = CryptoHelper.DecryptStringFromBytes(AppImageBytes, iv, new byte[16]);
                var json = CryptoHelper.RemoveSalt(d);

                JsonSerializerOptions options = new JsonSerializerOptions();
                // Lets each KeyList entry name its PrivateKeyType as a string rather than as a
                // number.
                options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));

                var info = JsonSerializer.Deserialize<KeyInfoJson>(json, options);
                if (info != null && info.KeyList != null)
                {
                    foreach (var item in info.KeyList)
                    {
                        // A later entry with the same key overwrites an earlier one.
                        _cachedKeyInfo[item.Key] = item.Content;
                    }

                    //Access key
                    string key2 = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // The indexer throws KeyNotFoundException if the JSON had no A10 entry.
                    string key1 = _cachedKeyInfo[CryptoHelper.PrivateKeyType.A10];
                    // Trim the first characters to keep length at 16 characters
                    if (key2.Length > 16)
                    {
                        // Keeps the last 16 characters: a 20-character setting drops its first 4,
                        // and shorter values are kept whole.
                        int startIndex = key2.Length - 16;
                        key2 = key2.Substring(startIndex, 16);
                    }
                    // PadKeyWithZeros copies this into 32 bytes, so the combined value must stay
                    // within 32 characters, which means an A10 key of at most 15 characters once
                    // the setting is trimmed to 16.
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.AccessKey] = key2 + "_" + key1;
                }
            }
        }

        /// <summary>
        /// Encrypts with the chosen key padded to 32 bytes and a zeroed 16-byte IV. The output is
        /// uppercase hex with the dashes removed, so bytes 0x0A,0xFF become "0AFF".
        /// </summary>
        private static string CommonEncryptApi(string plainText, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.A10)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }

            var keyText = GetResourceKey(privateKeyType);
            byte[] key = PadKeyWithZeros(keyText);
            byte[] iv = new byte[16];

            var encrypted = CryptoHelper.EncryptStringToBytes(plainText, key, iv);
            var hex = BitConverter.ToString(encrypted).Replace("-", "");
            return hex;
        }

        private static string? CommonDecryptApi(byte[] cipher, CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.A10)
        {
            // Accepts only whole 16-byte blocks: 32 bytes is decrypted, while 20 or 0 bytes return
            // null at once.
            if (cipher != null && cipher.Length % 16 == 0 && cipher.Length >= 16)
            {
                var keyText = GetResourceKey(privateKeyType);
                byte[] key = PadKeyWithZeros(keyText);
                byte[] iv = new byte[16];

                // Trim removes NUL characters from both ends of the decrypted text.
                var plainText = CryptoHelper.DecryptStringFromBytes(cipher, key, iv).Trim('\0');//removal of null charater(00)(6) 
                return plainText;
            }
            return null;
        }
        /// <summary>
        /// Encrypt and return byte array
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static byte[]? EncryptToByteArray(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }
            // Uses the derived AccessKey entry, padded to 32 bytes.
            var keyText = GetResourceKey(CryptoHelper.PrivateKeyType.AccessKey);
            byte[] key = PadKeyWithZeros(keyText);
            return CryptoHelper.Encrypt(plainText, key);
        }
        /// <summary>
        /// Encrypt and return base64 string
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string? Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            // Base64 wrapper over EncryptToByteArray; DecryptCypherText takes this form back
            // through DecryptToByteArray with the same key.
            var bytes = EncryptToByteArray(plainText);
            if (bytes != null)
            {
                return Convert.ToBase64String(bytes);
            }
            return null;
        }
        /// <summary>
        /// Decrypt hex bytes
        /// </summary>
        /// <param name="cipher"></param>
        /// <returns></returns>
        public static byte[]? DecryptToByteArray(byte[] cipher)
        {
            if (cipher != null)
            {
                var keyText = GetResourceKey(CryptoHelper.PrivateKeyType.AccessKey);
                byte[] key = PadKeyWithZeros(keyText);
                return CryptoHelper.Decrypt(cipher, key);
            }
            return null;
        }
        /// <summary>
        /// Decrypt against hex bytes
        /// </summary>
        /// <param name="cipher"></param>
        /// <returns></returns>
        public static string? Decrypt(byte[] cipher)
        {
            return DecryptToString(cipher);
        }

        public static string? DecryptToString(byte[] cipher)
        {
            if (cipher != null)
            {
                var keyText = GetResourceKey(CryptoHelper.PrivateKeyType.AccessKey);
                byte[] key = PadKeyWithZeros(keyText);
                var result = CryptoHelper.DecryptToString(cipher, key);
                return result;
            }
            return null;
        }
        /// <summary>
        /// cipher string is expected to be base64 string.
        /// </summary>
        /// <param name="cipherText"></param>
        /// <returns></returns>
        public static string? DecryptCypherText(string cipherText)
        {
            if (!string.IsNullOrEmpty(cipherText))
            {
                try
                {
                    // Bad Base64 or any decrypt error returns the input unchanged, so text that
                    // was never encrypted passes through.
                    byte[] cipher = Convert.FromBase64String(cipherText);
                    var result = DecryptToByteArray(cipher);
                    if (result != null && result.Length > 0)
                    {
                        // An empty decrypt result skips this line and falls through to return
                        // null.
                        return Encoding.UTF8.GetString(result)?.Trim('\0');
                    }
                }
                catch (Exception)
                {
                    // the cipherText may be a plain text
                    return cipherText;
                }
            }
            return null;
        }

        private static byte[] PadKeyWithZeros(string? key, int size = 32)
        {
            // Always 32 bytes: a 10-character ASCII key fills bytes 0 to 9 and leaves the other 22
            // as zeros. A key longer than 32 characters makes the copy throw.
            byte[] bytes = new byte[size];
            if (key != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(key), bytes, key.Length);
            }
            return bytes;
        }

        public static string? GetResourceKey(CryptoHelper.PrivateKeyType type)
        {
            // The emptiness check and the load run under the lock, so concurrent first calls load
            // once; the lookup below runs outside the lock.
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
            // Returns null for a type that is not in the cache.
            return null;
        }

        public static string? EncryptCredential(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            // The output is hex; DecryptCredential expects the bytes, which DecodeWmsPlusLicense
            // gets through ConvertHexStringToByteArray.
            return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.AccessKey);
        }

        public static string? DecryptCredential(byte[] cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.AccessKey);
        }
        /// <summary>
        /// WMSPlus license seperates at 15-character chunks, each followed by a random ASCII character
        /// The result is further encrypted
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string? EncodeWmsPlusLicense(string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                string result = string.Empty;
                // With 15-character chunks, a 40-character license gives 3 parts (15, 15 and 10
                // characters) and so 3 random bytes.
                List<string> parts = [.. CryptoHelper.Split(plainText, 15)];
                byte[] bytes = new byte[parts.Count];
                RandomNumberGenerator.Fill(bytes);

                int index = 0;
                foreach (var part in parts)
                {
                    // append a random character
                    result += $"{part}{(char)((bytes[index++] % 74) + 48)}";
                }

                // Encrypted with the default A10 key rather than AccessKey, and returned as hex.
                return CommonEncryptApi(result);
            }
            return null;
        }

        public static string? DecodeWmsPlusLicense(string? licenseSignature)
        {
            string? plainText = null;
            if (!string.IsNullOrEmpty(licenseSignature))
            {
                // The hex is parsed back to bytes and decrypted with A10, matching the last step
                // of EncodeWmsPlusLicense; the result then goes through CryptoHelper.RemoveSalt.
                plainText = CryptoHelper.RemoveSalt(CommonDecryptApi(ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature)));
            }
            return plainText;
        }

        /// <summary>
        /// Uses the default A10 key, whereas DecryptCredential uses AccessKey.
        /// </summary>
        public static string? DecryptDefaultAdminPassword(byte[] cipher)
        {
            return CommonDecryptApi(cipher);
        }

        private static string HashString(string text)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] textBytes = encoding.GetBytes(text);
            using (HMACSHA256 hmac = new HMACSHA256(PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.A10))))
            {
                // HMAC-SHA256 over the UTF-8 text, keyed with the padded A10 key, written as 64
                // lowercase hex characters.
                return BitConverter.ToString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        private static string GetNonWindowsFingerprint()
        {
            string fingerPrint = String.Empty;
            return $"{DateTime.Now.Ticks}";
        }

        private static string? GetMachineFingerprintObsolete()
        {
            string fingerPrint = String.Empty;

            if (!OperatingSystem.IsWindows())
            {
                fingerPrint = GetNonWindowsFingerprint();
            }
            else
            {
                // Older scheme that hashes the registry MachineGuid alone; a missing key or value
                // still yields a hash.
                using (RegistryKey? localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    fingerPrint = HashString($"{localKey?.GetValue("MachineGuid") ?? String.Empty}");
                }
            }
            return fingerPrint;
        }

        public static bool IsInstallationIdMatched(string installationId)
        {
            // Accepts an id that matches the current fingerprint, the older GUID-only fingerprint
            // or GetInstallationId, checked in that order.
            return installationId == GetMachineFingerprint()
                || installationId == GetMachineFingerprintObsolete()
                || installationId == GetInstallationId();
        }

        public static bool IsPreviousGeneratedInstallationId(string installationId)
        {
            // Leaves out the current fingerprint, so it is true only for the older GUID-only hash
            // or GetInstallationId.
            return installationId == GetMachineFingerprintObsolete()
                || installationId == GetInstallationId();
        }

        public static string? GetMachineFingerprint()
        {
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows the result is not cached.
                return HashString(GetNonWindowsFingerprint());
            }

            // On Windows the fingerprint is computed once and then reused for the life of the
            // process.
            if (string.IsNullOrEmpty(_cachedFingerprint))
            {
                // Use using statement to ensure resources are properly managed
                string machineGuid;
                using (var keyLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    machineGuid = keyLocalMachine?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                }

                // Use optimized WMI queries
                var bios = GetWmiValueOptimized("Win32_BaseBoard", "SerialNumber");
                var processor = GetWmiValueOptimized("Win32_Processor", "ProcessorId");

                // The parts are joined with pipes, as "guid|board|cpu"; a failed WMI query leaves
                // an empty segment, as "guid||cpu", which is still hashed.
                _cachedFingerprint = HashString($"{machineGuid}|{bios}|{processor}");
            }

            return _cachedFingerprint;
        }

        public static (string?, string?) GetDuressPinCodes(string PinCode)
        {
            if (!string.IsNullOrEmpty(PinCode))
            {
                // long.Parse needs all-digit input and throws otherwise. For "1234" lastDigit is
                // 4, giving "1233" and "1235"; "1230" wraps to "1239" and "1231", and "1239" to
                // "1238" and "1230".
                long lastDigit = long.Parse(PinCode) % 10;

                var pinPrefix = PinCode.Substring(0, PinCode.Length - 1);
                var dualPrefix = PinCode.Substring(0, PinCode.Length - 1);
                var pinDigit = pinPrefix + (lastDigit == 0 ? "9" : $"{lastDigit - 1}");
                dualPrefix += (lastDigit == 9 ? "0" : $"{lastDigit + 1}");

                // Both codes come back in EncryptCredential's AccessKey hex form, the lower one
                // first.
                var pin = CryptoPrivate.EncryptCredential(pinDigit.ToString());
                var dualInterlock = CryptoPrivate.EncryptCredential(dualPrefix.ToString());
                return (pin, dualInterlock);
            }

            return (null, null);
        }
        /// <summary>
        /// Optimized WMI query method with connection reuse and optimized query
        /// </summary>
        /// <param name="wmiClass">WMI Class name</param>
        /// <param name="property">Properties to be retrieved</param>
        /// <returns>Returns the WMI value, or an empty string if the retrieval fails</returns>
        private static string GetWmiValueOptimized(string wmiClass, string property)
        {
            try
            {
                // WmiLock covers scope creation, connection and the query, so only one WMI query
                // runs at a time.
                lock (WmiLock)
                {
                    // Reuse WMI connection
                    if (_cachedScope == null)
                    {
                        _cachedScope = new ManagementScope("\\\\.\\root\\cimv2");
                    }

                    if (!_cachedScope.IsConnected)
                    {
                        _cachedScope.Connect();
                    }

                    // Use optimized query to select only required properties,
                    // and set timeout to avoid long waits in container environment
                    using (var searcher = new ManagementObjectSearcher(
                        _cachedScope,
                        new ObjectQuery($"SELECT {property} FROM {wmiClass}")))
                    {
                        // Each query waits at most five seconds.
                        searcher.Options.Timeout = TimeSpan.FromSeconds(5); // Add timeout setting

                        // Returns the first instance whose property is not blank; with several
                        // processors, only the first non-blank ProcessorId counts.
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
                // Don't throw exception, returning an empty string to maintain compatibility with existing logic
                // If WMI queries fail in container environments, it's usually due to permission or environment issues
            }

            // Reached when no instance has a value or when anything above throws, connection
            // failures included.
            return string.Empty;
        }
    }
}
