/*
 * Keeps a process-wide table of named key strings, filled on first use, and wraps CryptoHelper's
 * encryption and decryption with keys taken from it. The first GetResourceKey call on an empty
 * table runs LoadAppKeys, which decrypts a Base64 resource, removes its salt, parses the result as
 * JSON into KeyInfo entries, and then adds one derived entry built from the runtime encryption
 * setting. Each encrypting or decrypting method turns the chosen table string into a fixed-size
 * byte key with PadKeyWithZeros before it calls CryptoHelper. The credential, license and
 * admin-password methods go through the hex-based CommonEncryptApi and CommonDecryptApi pair. The
 * Encrypt and Decrypt family calls CryptoHelper.Encrypt, Decrypt and DecryptToString directly with
 * the PanelServiceCache key.
 */
using quadavan.ServiceCommon.Helpers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Resources;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// One entry of the decrypted key list, pairing a key type with its text.
    /// </summary>
    internal class KeyInfo
    {
        public CryptoHelper.PrivateKeyType Key { get; set; }
        public string? Content { get; set; }
    }

    /// <summary>
    /// Root object for the decrypted JSON; KeyList can come back null, and LoadAppKeys checks for
    /// that.
    /// </summary>
    internal class KeyInfoJson
    {
        public IList<KeyInfo> KeyList { get; set; }
    }

    internal class CryptoPrivate
    {
        /// <summary>
        /// Shared by all callers and also used as the lock object in GetResourceKey; an empty table
        /// means the keys have not been loaded yet.
        /// </summary>
        private static Dictionary<CryptoHelper.PrivateKeyType, string>
            _cachedKeyInfo = new Dictionary<CryptoHelper.PrivateKeyType, string>();

        private static void LoadAppKeys()
        {
            string keyAppImage = ResourceAccessor.Instance.GetString("BuiltDate");
            // Convert.FromBase64String throws FormatException on invalid Base64, and that happens
            // before the null check below.
            var cipherText = Convert.FromBase64String(ResourceAccessor.Instance.GetString("AppImage"));
            byte[] IV = new byte[32];
            if (keyAppImage != null)
            {
                // The resource text is copied into the front of the 32-byte array and the rest
                // stays zero; a text longer than 32 characters makes Array.Copy throw.
                Array.Copy(System.Text.Encoding.UTF8.GetBytes(keyAppImage), IV, keyAppImage.Length);
                var keys = CryptoHelper.DecryptStringFromBytes(cipherText, IV, new byte[16]);

                // The decrypted text still carries salt, which RemoveSalt strips so that plain
                // JSON is left to parse.
                var content = CryptoHelper.RemoveSalt(keys);
                JsonSerializerOptions opts = new ();
                // Lets the Key enum appear in the JSON as a camel-case name such as
                // panelServiceHistory.
                opts.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
                KeyInfoJson? keyinfo = JsonSerializer.Deserialize<KeyInfoJson>(content, opts);
                if (keyinfo != null && keyinfo.KeyList != null)
                {
                    foreach (KeyInfo item in keyinfo.KeyList)
                    {
                        // A later entry with the same Key overwrites an earlier one, and Content
                        // may be null.
                        _cachedKeyInfo[item.Key] = item.Content;
                    }
                    var originUrsa = AppSettingsHelper.GetRuntimeEncryptionKey();
                    // The indexer throws KeyNotFoundException if the list had no
                    // PanelServiceHistory entry. The table is already non-empty at that point, so
                    // later calls do not load it again.
                    var wshKey = _cachedKeyInfo[CryptoHelper.PrivateKeyType.PanelServiceHistory];
                    // Keeps only the last 16 characters of the runtime key; for example, a
                    // 20-character value gives difflen 4, and its first 4 characters are dropped.
                    if (originUrsa.Length > 16)
                    {
                        var difflen = originUrsa.Length - 16;
                        originUrsa = originUrsa.Substring(difflen, 16);
                    }
                    // The derived PanelServiceCache entry has the form "<last 16 chars>_<history
                    // key>" and replaces any PanelServiceCache entry that came from the JSON.
                    _cachedKeyInfo[CryptoHelper.PrivateKeyType.PanelServiceCache] = $"{originUrsa}_{wshKey}";
                }
            }
        }

        /// <summary>
        /// Encrypt data using the panel service private key.
        /// </summary>
        private static string? CommonEncryptApi(string plainText, 
            CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.PanelServiceHistory)
        {
            // Null or empty input comes back unchanged rather than encrypted.
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            var key = PadKeyWithZeros(GetResourceKey(privateKeyType));
            var cipher = CryptoHelper.EncryptStringToBytes(plainText, key, new byte[16]);
            // BitConverter.ToString gives text such as "0A-1B", and removing the dashes leaves the
            // uppercase hex "0A1B".
            return BitConverter.ToString(cipher).Replace("-", "");
        }

        /// <summary>
        /// Decrypt data using the panel service private key.
        /// </summary>
        private static string? CommonDecryptApi(byte[] cipher, 
            CryptoHelper.PrivateKeyType privateKeyType = CryptoHelper.PrivateKeyType.PanelServiceHistory)
        {
            // Only input of whole 16-byte blocks, at least one block long, is decrypted; 20 bytes
            // returns null, while 32 bytes passes.
            if (cipher == null || ((cipher.Length % 16) != 0) || cipher.Length < 16)
                return null;

            var key = PadKeyWithZeros(GetResourceKey(privateKeyType));
            var plainText = CryptoHelper.DecryptStringFromBytes(cipher, key, new byte[16]);
            // Trims NUL characters from both ends, which removes zero padding left after
            // decryption.
            return plainText.Trim('\0');
        }

        /// <summary>
        /// Encrypts with the PanelServiceCache key and returns raw bytes, or null for null or empty
        /// text.
        /// </summary>
        public static byte[]? EncryptToByteArray(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.PanelServiceCache));
            var cipher = CryptoHelper.Encrypt(plainText, key);
            return cipher;
        }

        /// <summary>
        /// Encrypts the text and returns the cipher as Base64.
        /// </summary>
        public static string? Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            var cipher = EncryptToByteArray(plainText);
            if (cipher != null)
            {
                // The output is Base64, so callers must Base64-decode it before decrypting, as
                // DecryptCypherText does.
                return Convert.ToBase64String(cipher);
            }
            return null;
        }

        /// <summary>
        /// Counterpart of EncryptToByteArray, using the same PanelServiceCache key and returning
        /// raw plain bytes.
        /// </summary>
        public static byte[]? DecryptToByteArray(byte[] cipher)
        {
            if (cipher == null)
                return null;

            var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.PanelServiceCache));
            var plainBytes= CryptoHelper.Decrypt(cipher, key);
            return plainBytes;
        }

        /// <summary>
        /// Same result as DecryptToString.
        /// </summary>
        public static string? Decrypt(byte[] cipher)
        {
            return DecryptToString(cipher);
        }

        /// <summary>
        /// Decrypts the cipher bytes to a string.
        /// </summary>
        public static string? DecryptToString(byte[] cipher)
        {
            if (cipher == null)
                return null;

            var key = PadKeyWithZeros(GetResourceKey(CryptoHelper.PrivateKeyType.PanelServiceCache));
            var plainText = CryptoHelper.DecryptToString(cipher, key);
            return plainText;
        }

        /// <summary>
        /// Decrypt string to string
        /// </summary>
        /// <param name="cipherText">Base64 cipher text.</param>
        /// <returns>return plain text, return the input if it cannot be decrypted, null if it is empty or decrypts to nothing.</returns>
        public static string? DecryptCypherText(string cipherText)
        {
            // Null or empty input falls through to the final null.
            if (string.IsNullOrEmpty(cipherText) == false)
            {
                try
                {
                    // Any exception from the Base64 parsing or the decryption is caught below and
                    // the input is returned unchanged, so text that was never encrypted passes
                    // through.
                    var cipher = CryptoPrivate.DecryptToByteArray(Convert.FromBase64String(cipherText));
                    // A null or zero-length decryption result falls through to null.
                    if(cipher != null && cipher.Length > 0)
                        return System.Text.Encoding.UTF8.GetString(cipher)?.Trim('\0');
                }
                catch (Exception)
                {
                    return cipherText;
                }
            }
            return null;
        }

        /// <summary>
        /// If this is used for ControlMessage.Key as AES-256 the Key size has to be 32.
        /// </summary>
        private static byte[] PadKeyWithZeros(string key, int size = 32)
        {
            // The UTF-8 bytes of key go to the front and the rest stays zero; a 10-character ASCII
            // key fills bytes 0–9. A key longer than size makes Array.Copy throw
            // ArgumentException.
            byte[] byteKey = new byte[size];
            if (key != null)
                Array.Copy(System.Text.Encoding.UTF8.GetBytes(key), byteKey, key.Length);

			return byteKey;
        }

        public static string? GetResourceKey(CryptoHelper.PrivateKeyType type)
        {
            // The lock covers only the first-load check, so concurrent first callers cannot both
            // run LoadAppKeys; the reads below happen outside it. If loading throws or adds
            // nothing, the next call tries again.
            lock (_cachedKeyInfo)
            {
                if (_cachedKeyInfo.Count == 0)
                {
                    LoadAppKeys();
                }
            }

            // Returns null for a type that is not in the table.
            if (_cachedKeyInfo.ContainsKey(type))
                return _cachedKeyInfo[type];

            return null;
        }

        public static string? EncryptCredential(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            // The result is uppercase hex; DecryptCredential takes the bytes that this hex stands
            // for, not the hex string.
            var cipher = CommonEncryptApi(plainText, CryptoHelper.PrivateKeyType.PanelServiceCache);

            return cipher;
        }

        public static string? DecryptCredential(byte[] cipher)
        {
            // Returns null when the cipher is null or is not a whole number of 16-byte blocks.
            var plainText = CommonDecryptApi(cipher, CryptoHelper.PrivateKeyType.PanelServiceCache);

            return plainText;
        }

        public static string? EncodeWmsPlusLicense(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            Random rand = new Random();
            var licenseText = String.Empty;
            foreach (var num in CryptoHelper.Split(plainText, 15))
            {
                // rand.Next(74) gives 0–73, so the added character lies between '0' (48) and 'y'
                // (121); one such character follows each piece that CryptoHelper.Split returns for
                // size 15.
                var alpha = Convert.ToChar(rand.Next(74) + 48);
                licenseText += num + alpha;
            }
            // Uses the default PanelServiceHistory key, not the PanelServiceCache key used for
            // credentials.
            var cipher = CommonEncryptApi(licenseText);

            return cipher;
        }

        public static string? DecodeWmsPlusLicense(string? licenseSignature)
        {
            string? ursaLicense = null;
            if (string.IsNullOrEmpty(licenseSignature) == false)
                ursaLicense = CryptoHelper.RemoveSalt(
                    CommonDecryptApi(ByteArrayUtils.ConvertHexStringToByteArray(licenseSignature)));
            return ursaLicense;
        }

        public static string? DecryptDefaultAdminPassword(byte[] cipher)
        {
            // Uses the default PanelServiceHistory key.
            return CommonDecryptApi(cipher);
        }

        public static (string?, string?) GetDuressPinCodes(string PinCode)
        {
            (string? code1, string? code2) param = (null, null);
            if (string.IsNullOrEmpty(PinCode) == false)
            {
                // Int64.Parse throws on non-digit or out-of-range text; only the last digit is
                // varied.
                Int64 lastnum = Int64.Parse(PinCode) % 10;
                var prefix = PinCode.Substring(0, PinCode.Length - 1);
                // The last digit is moved down and up by one, wrapping within 0–9: "1234" gives
                // "1233" and "1235", "1230" gives "1239" and "1231", and "1239" gives "1238" and
                // "1230".
                var duressStr1 = prefix + (lastnum == 0 ? "9" : $"{lastnum - 1}");
                var duressStr2 = prefix + (lastnum == 9 ? "0" : $"{lastnum + 1}");

                var pinCode1 = CryptoPrivate.EncryptCredential(duressStr1.ToString());
                var pinCode2 = CryptoPrivate.EncryptCredential(duressStr2.ToString());

                // Both codes are encrypted with EncryptCredential, so each one is uppercase hex.
                param = (pinCode1, pinCode2);
            }

            return param;
        }
    }
}
