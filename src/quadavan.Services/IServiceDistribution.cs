/*
 * Declares one Start entry point, with cache initialisation off unless requested.
 */
namespace quadavan.Services
{
    public interface IServiceDistribution
    {
        void Start(bool initialiseCache = false);
    }
}
