/*
 * Cipher choices; None (0) is the default, so an unset value reads as None.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum EncryptionType
    {
        None = 0,
        TwoFish = 1,
        AES128 = 2,
        AES256 = 3
    }
}
