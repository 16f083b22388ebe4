/*
 * Encrypts, decrypts and HMAC-hashes data for the service with key strings held in a static cache,
 * and builds machine identifiers from registry and WMI values. Every operation goes through
 * GetResourceKey, which on first use runs LoadAppKeys to decrypt an embedded resource, parse its
 * JSON key list and derive the AppCipher entry. Each public method pads the chosen key to 32 bytes
 * and hands it to CryptoHelper, giving hex output through CommonEncryptApi and Base64 output
 * through Encrypt. Machine ids are HMAC-SHA256 hashes keyed with AppSignature, and three
 * generations of id can be matched.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// One entry of the decrypted JSON key list: Key is read from an enum-name string and Content
    /// is the key text stored in the cache.
    /// </summary>
    class KeyInfo
    {
        public CryptoHelper.PrivateKeyType Key { get; set; }
        public string? Content { get; set; }
    }

    /// <summary>
    /// Root of the decrypted key resource; a missing or null KeyList leaves the cache empty.
    /// </summary>
    class KeyInfoJson
    {
        public IList<KeyInfo>? KeyList { get; set; }
    }

    class CryptoPrivate
    {
        /// <summary>
        /// Key text per key type, filled by LoadAppKeys; while it is empty, GetResourceKey triggers
        /// a load. It also serves as the lock object for that check.
        /// </summary>
        private static Dictionary<CryptoHelper.PrivateKeyType, string> _cachedKeyInfo = new Dictionary<CryptoHelper.PrivateKeyType, string>();
        /// <summary>
        /// Set only by GetMachineFingerprint on Windows and never cleared, so the hardware lookups
        /// run once per process.
        /// </summary>
        private static string? _cachedFingerprint;
        /// <summary>
        /// Guards _cachedScope and every WMI query made through it.
        /// </summary>
        private static readonly object WmiLock = new object();
        private static ManagementScope? _cachedScope = null;

        private static void LoadAppKeys()
        {
            // Reads two resource strings: the first is the decryption key and the second is the
            // Base64 ciphertext of the key list.
            string key = ResourceAccessor.Instance.GetString("BuiltDate");
            string sEncrpted = ResourceAccessor.Instance.GetString("AppImage");
            byte[] kEncrypted = Convert.FromBase64String(sEncrpted);

            byte[] keyBytes = new byte[32];

            if (key != null)
            {
                // Copies key.Length bytes, one per character, which equals the UTF-8 length only
                // for ASCII text; a key longer than 32 characters makes Array.Copy throw.
                Array.Copy(Encoding.UTF8.GetBytes(key), keyBytes, key.Length);
                var text = CryptoHelper.DecryptStringFromBytes(kEncrypted, keyBytes, new byte[16]);
                // CryptoHelper.RemoveSalt must run before parsing, because the JSON is read from
                // its output.
                var plainText = CryptoHelper.RemoveSalt(text);

                var options = new JsonSerializerOptions();
                // Key values are enum names with camel casing, read into PrivateKeyType.
                options.Converters.Add(new JsonStringEnumConverter(
                    JsonNamingPolicy.CamelCase));

                var keyInfoList = JsonSerializer.Deserialize<KeyInfoJson>(plainText, options);
                if (keyInfoList != null && keyInfoList.KeyList != null)
                {
                    foreach (KeyInfo keyInfo in keyInfoList.KeyList)
                    {
                        // A repeated Key overwrites the earlier entry, and a null Content is
                        // stored as it is.
                        _cachedKeyInfo[keyInfo.Key] = keyInfo.Content;
                    }

                    var appKey = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // Throws KeyNotFoundException if the list had no AppSignature entry.
                    var appSig = _cachedKeyInfo[CryptoHelper.PrivateKeyType.AppSignature];
                    // Keeps only the last 16 characters of the runtime key. For example, a
                    // 20-character key gives streakPin 4 and drops its first four characters;
                    // shorter keys are used whole.
                    if (appKey.Length > 16)
                    {
                        var streakPin = appKey.Length - 16;
                        appKey = appKey.Substring(streakPin, 16);
                    }
                    // AppCipher is derived rather than read: runtime key tail, "_", then
                    // AppSignature. PadKeyWithZeros later copies it into 32 bytes, so a combined
                    // length above 32 characters throws there.
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.AppCipher] = appKey + "_" + appSig;
                }

            }
        }

        /// <summary>
        /// Null or empty input comes back unchanged. Otherwise the text is encrypted with the
        /// padded key and returned as uppercase hex without dashes; bytes 0x0A, 0xFF become "0AFF".
        /// </summary>
        private static string? CommonEncryptApi(string? plainText,
                                         CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.AppSignature)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            var key = GetResourceKey(privateKeyType);
            var keyBytes = PadKeyWithZeros(key, 32);

            var data = CryptoHelper.EncryptStringToBytes(plainText, keyBytes, new byte[16]);
            var cipherText = BitConverter.ToString(data).Replace("-", "");

            return cipherText;
        }

        private static string? CommonDecryptApi(byte[]? cipher,
                                         CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.AppSignature)
        {
            // Accepts only non-empty lengths that are multiples of 16: 32 bytes is decrypted,
            // while 20 or 0 returns null. Trailing NUL characters are trimmed from the text.
            if (cipher != null && cipher.Length % 16 == 0 && cipher.Length >= 16)
            {
                var key = GetResourceKey(privateKeyType);
                var keyBytes = PadKeyWithZeros(key, 32);

                var text = CryptoHelper.DecryptStringFromBytes(cipher, keyBytes, new byte[16]);
                return text.Trim('\0');
            }
            return null;
        }

        /// <summary>
        /// Uses the AppCipher key and returns null for empty input, whereas EncryptCredential
        /// returns the empty input itself.
        /// </summary>
        public static byte[]? EncryptToByteArray(string? plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            var key = GetResourceKey(CryptoHelper.PrivateKeyType.AppCipher);
            var keyBytes = PadKeyWithZeros(key, 32);

            return CryptoHelper.Encrypt(plainText, keyBytes);
        }

        /// <summary>
        /// Base64 form of EncryptToByteArray; DecryptCypherText reverses it.
        /// </summary>
        public static string? Encrypt(string? plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }
            var data = EncryptToByteArray(plainText);
            if (data != null)
                return Convert.ToBase64String(data);

            return null;
        }

        public static byte[]? DecryptToByteArray(byte[]? cipher)
        {
            if (cipher != null)
            {
                var key = GetResourceKey(CryptoHelper.PrivateKeyType.AppCipher);
                var keyBytes = PadKeyWithZeros(key, 32);

                return CryptoHelper.Decrypt(cipher, keyBytes);
            }
            return null;
        }
        /// <summary>
        /// Same result as DecryptToString.
        /// </summary>
        public static string? Decrypt(byte[]? cipher)
        {
            return DecryptToString(cipher);
        }

        public static string? DecryptToString(byte[]? cipher)
        {
            if (cipher != null)
            {
                var key = GetResourceKey(CryptoHelper.PrivateKeyType.AppCipher);
                var keyBytes = PadKeyWithZeros(key, 32);
                return CryptoHelper.DecryptToString(cipher, keyBytes);
            }
            return null;
        }

        /// <summary>
        /// Decodes Base64, decrypts with AppCipher, reads the bytes as UTF-8 and trims trailing
        /// NULs. An exception during decoding or decryption returns the input unchanged, so stored
        /// plaintext passes through. Null or empty input, or an empty decrypted result, gives null.
        /// </summary>
        public static string? DecryptCypherText(string? cipherText)
        {
            if (!string.IsNullOrEmpty(cipherText))
            {
                try
                {
                    var bytes = Convert.FromBase64String(cipherText);
                    var decrypted = DecryptToByteArray(bytes);
                    if (decrypted != null && decrypted.Length > 0)
                    {
                        var plainText = Encoding.UTF8.GetString(decrypted);
                        return plainText?.Trim('\0');
                    }
                }
                catch (Exception) {//Cannot be decrypted, so return plaintext
                    return cipherText;
                }
            }

            return null;
        }

        /// <summary>
        /// Always returns exactly size bytes; a shorter key leaves the remaining bytes at zero. The
        /// same one-byte-per-character copy rule as in LoadAppKeys applies.
        /// </summary>
        private static byte[] PadKeyWithZeros(string? key, int size = 32)
        {
            var keyBytes = new byte[size];
            if (key != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(key), keyBytes, key.Length);
            }

            return keyBytes;
        }

        /// <summary>
        /// The load check runs under the lock so only one thread calls LoadAppKeys, and each call
        /// retries loading while the cache stays empty. A type with no entry returns null.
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
            if (_cachedKeyInfo.ContainsKey(type))
            {
                return _cachedKeyInfo[type];
            }

            return null;
        }

        /// <summary>
        /// Encrypt public api
        /// </summary>
        /// <param name="plainText">plainText</param>
        /// <returns>encrypted text</returns>
        public static string? EncryptCredential(string? plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }

            // Result is uppercase hex from CommonEncryptApi, unlike the Base64 from Encrypt.
            return CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.AppCipher);
        }

        /// <summary>
        /// Decrypt public api
        /// </summary>
        /// <param name="cipher">encrypted cipher</param>
        /// <returns>decrypted text</returns>
        public static string? DecryptCredential(byte[]? cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.AppCipher);
        }

        /// <summary>
        /// Splits the text into 15-character pieces with CryptoHelper.Split, appends one random
        /// mask character after each piece, then encrypts the result to hex with the AppSignature
        /// key.
        /// </summary>
        public static string? EncodeWmsPlusLicense(string? plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                var masked_text = string.Empty;
                List<string> stringList = new List<string>(CryptoHelper.Split(plainText, 15));
                byte[] label = new byte[stringList.Count];
                RandomNumberGenerator.Fill(label);
                int count = 0;
                foreach (var text in stringList)
                {
                    // byte % 74 gives 0..73 and adding 48 gives character codes 48..121, '0'
                    // through 'y'; a byte of 200 gives 52 + 48 = 100, 'd'.
                    var mask = (char)(label[count++] % 74 + 48);
                    masked_text += text + mask;
                }
                var cipherText = CommonEncryptApi(masked_text, CryptoHelper.PrivateKeyType.AppSignature);
                return cipherText;
            }
            return null;
        }

        /// <summary>
        /// Decode WmsPlus license signature
        /// </summary>
        /// <param name="licenseSignature">Encrypted License Signature Text</param>
        /// <returns>Masked license data text</returns>
        public static string? DecodeWmsPlusLicense(string? licenseSignature)
        {
            string? text = null;
            if (!string.IsNullOrEmpty(licenseSignature))
            {
                // The signature is hex text; a decrypted length that is not a positive multiple of
                // 16 makes CommonDecryptApi return null, and that null is passed to RemoveSalt.
                var data = ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature);

                var masked_text = CommonDecryptApi(data, CryptoHelper.PrivateKeyType.AppSignature);
                text = CryptoHelper.RemoveSalt(masked_text);
            }

            return text;
        }

        /// <summary>
        /// Decrypted with the AppSignature key under CommonDecryptApi's block-length check.
        /// </summary>
        public static string? DecryptDefaultAdminPassword(byte[]? cipher)
        {
            return CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.AppSignature);
        }

        /// <summary>
        /// On Windows, the SourcePrefix entry must split on commas into exactly two parts, a WMI
        /// class and a property; otherwise null is returned. Elsewhere the tick-based value is
        /// used, so the id changes on every call. Either way the text is HMAC-hashed.
        /// </summary>
        internal static string? GetInstallationId()
        {
            string? result = string.Empty;
            if (!OperatingSystem.IsWindows())
            {
                result = GetNonWindowsFingerprint();
            }
            else
            {
                var pair = GetResourceKey(CryptoHelper.PrivateKeyType.SourcePrefix);
                var preKeys = pair?.Split(',');
                if (preKeys == null || preKeys.Length != 2)
                    return null;

                using (ManagementClass mangnmt = new ManagementClass(preKeys[0]))
                {
                    ManagementObjectCollection moc = mangnmt.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        // Each instance overwrites result, so the last instance wins; with no
                        // instances the empty string is hashed.
                        result = (string)mo[preKeys[1]];
                    }
                }
            }
            var hashResult = HashString(result);
            return hashResult;
        }

        /// <summary>
        /// HMAC-SHA256 keyed with the padded AppSignature key over the UTF-8 bytes of the text,
        /// returned as 64 lowercase hex characters.
        /// </summary>
        private static string? HashString(string? text)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] message = encoding.GetBytes(text);

            var key = GetResourceKey(CryptoHelper.PrivateKeyType.AppSignature);
            var keyBytes = PadKeyWithZeros(key, 32);

            using (HMACSHA256 hmac256 = new HMACSHA256(keyBytes))
            {
                byte[] hashValue = hmac256.ComputeHash(Encoding.UTF8.GetBytes(text));
                string rst = BitConverter.ToString(hashValue).Replace("-", "").ToLower();
                return rst;
            }
        }

        /// <summary>
        /// Current local time in ticks, so the value differs between calls.
        /// </summary>
        private static string GetNonWindowsFingerprint()
        {
            string result = string.Empty;
            result = $"{DateTime.Now.Ticks}";

            return result;
        }

        /// <summary>
        /// Hashes MachineGuid alone; a missing registry key or value hashes an empty string.
        /// </summary>
        private static string? GetMachineFingerprintObsolete()
        {
            string? result = string.Empty;
            if (!OperatingSystem.IsWindows())
            {
                result = GetNonWindowsFingerprint();
            }
            else
            {
                using (var rk = Registry.LocalMachine
               .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    var id = rk?.GetValue("MachineGuid")?.ToString() ?? string.Empty;

                    result = HashString(id);
                }
            }
            return result;
        }
        /// <summary>
        /// Accepts the current composite fingerprint, the MachineGuid-only id or the WMI-based
        /// installation id, checked in that order and stopping at the first match. Only the
        /// composite value is cached, so the later checks query the registry or WMI again.
        /// </summary>
        public static bool IsInstallationIdMatched(string? installationId)
        {
            return installationId == GetMachineFingerprint() ||
                installationId == GetMachineFingerprintObsolete() ||
                installationId == GetInstallationId();
        }

        /// <summary>
        /// Matches only the two older id schemes.
        /// </summary>
        public static bool IsPreviousGeneratedInstallationId(string? installationId)
        {
            return installationId == GetMachineFingerprintObsolete()
                   || installationId == GetInstallationId();
        }

        /// <summary>
        /// Non-Windows results are hashed fresh each time and never cached.
        /// </summary>
        public static string? GetMachineFingerprint()
        {
            if (!OperatingSystem.IsWindows())
                return HashString(GetNonWindowsFingerprint());

            if (string.IsNullOrEmpty(_cachedFingerprint))
            {
                string id;
                // 1. MachineGuid
                using (var rk = Registry.LocalMachine
                                       .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    id = rk?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                }

                // 2. Board Serial - Optimized with timeout and lock
                var boardSerial = GetWmiValueOptimized("Win32_BaseBoard", "SerialNumber");

                // 3. CPU Id - Optimized with timeout and lock
                var cpuID = GetWmiValueOptimized("Win32_Processor", "ProcessorId");

                // Hashes the three values joined with "|", for example "g|S1|P9"; blank WMI values
                // appear as empty segments such as "g||".
                _cachedFingerprint = HashString($"{id}|{boardSerial}|{cpuID}");
            }

            return _cachedFingerprint;
        }

        /// <summary>
        /// Calculate Duress Pin Code, first one is for 1 lower number, the second one is for 1 higher number
        /// </summary>
        /// <param name="PinCode">Pin code</param>
        /// <returns>Duress pin code</returns>
        public static (string?, string?) GetDuressPinCodes(string? PinCode)
        {
            // Replaces the last digit with one lower and one higher, wrapping within that digit
            // with no carry: "1230" gives "1239" and "1231", and "4569" gives "4568" and "4560".
            // Both codes are encrypted with EncryptCredential.
            if (!string.IsNullOrEmpty(PinCode))
            {
                // Used only for the last digit; non-digit input throws FormatException, and more
                // than 19 digits throws OverflowException.
                var pinCode = long.Parse(PinCode);
                var lastDigit = pinCode % 10;
                var duress1 = PinCode.Substring(0, PinCode.Length - 1);
                var duress2 = PinCode.Substring(0, PinCode.Length - 1);
                duress1 += lastDigit == 0 ? "9" : $"{(lastDigit - 1)}";
                duress2 += lastDigit == 9 ? "0" : $"{(lastDigit + 1)}";
                string? dpinCode1 = EncryptCredential(duress1.ToString());
                string? dpinCode2 = EncryptCredential(duress2.ToString());

                return (dpinCode1, dpinCode2);
            }

            return (null, null);
        }

        /// <summary>
        /// Get WMI values with timeout to prevent hanging
        /// </summary>
        private static string? GetWmiValueOptimized(string wmiClass, string property)
        {
            try
            {
                lock (WmiLock)
                {
                    if (_cachedScope == null)
                        _cachedScope = new ManagementScope("\\\\.\\root\\cimv2");

                    if (!_cachedScope.IsConnected)
                    {
                        _cachedScope.Connect();
                    }
                    // Use timeout service to prevent hanging
                    using (var s = new ManagementObjectSearcher(_cachedScope, new ObjectQuery($"SELECT {property} FROM {wmiClass}")))
                    {
                        // Bounds how long the query may run before it fails; the resulting
                        // exception is caught below.
                        s.Options.Timeout = TimeSpan.FromSeconds(5); // 5 second timeout

                        foreach (ManagementObject mo in s.Get())
                        {
                            var value = mo[property]?.ToString();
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
}
