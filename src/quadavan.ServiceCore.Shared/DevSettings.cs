/*
 * Two optional setting strings: a connection string and a RabbitMQ host.
 */
namespace quadavan.ServiceCore.Shared
{
    public class DevSettings
    {
        public string? ConnectionString { get; set; }
        public string? RabbitMQHost { get; set; }
    }
}
