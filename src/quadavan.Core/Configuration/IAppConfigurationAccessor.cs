/*
 * Exposes the application's built configuration root for injection.
 */
using Microsoft.Extensions.Configuration;

namespace quadavan.Configuration
{
    public interface IAppConfigurationAccessor
    {
        IConfigurationRoot Configuration { get; }
    }
}
