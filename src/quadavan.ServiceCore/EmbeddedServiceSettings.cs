using Microsoft.Extensions.Logging;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// Settings given to the service modules by a host that embeds them. ServiceCoreAppModule registers
    /// LoggerFactory, when one is set, as the ILoggerFactory of the services; left null, the
    /// services log through the logging that IdentityRegistrar adds.
    /// </summary>
    public static class EmbeddedServiceSettings
    {
        public static ILoggerFactory LoggerFactory { get; set; }
    }
}
