/*
 * Stores and returns file contents as byte arrays, keyed by a token string.
 */
namespace quadavan.Storage
{
    public interface ITempFileCacheManager
    {
        void SetFile(string token, byte[] content);

        byte[] GetFile(string token);
    }
}
