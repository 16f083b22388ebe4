/*
 * Shapes the JSON that LoadAppKeys decrypts: a list pairing each key type with its key text.
 */
using System.Collections.Generic;
using quadavan.ServiceCommon.Helpers;

namespace quadavan.ServiceCore.Shared
{
    class KeyInfo
    {
        public CryptoHelper.PrivateKeyType Key { get; set; }
        public string Content { get; set; }
    }

    class KeyInfoJson
    {
        public IList<KeyInfo> KeyList { get; set; }
    }
}
