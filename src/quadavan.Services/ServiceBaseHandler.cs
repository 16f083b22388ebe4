/*
 * Base for service handlers, holding the distributed cache that subclass constructors assign.
 */
using Microsoft.Extensions.Caching.Distributed;

namespace quadavan.Services
{
    public abstract class ServiceBaseHandler
    {
        protected IDistributedCache _distributedCache = default!;
        protected ServiceBaseHandler()
        {

        }
    }
}
