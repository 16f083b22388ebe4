namespace quadavan.ServiceCore.Configs;

/// <summary>
/// Where the RabbitMQ broker of the IPC layer is reached. Hosts set these from their configuration
/// before the first queue is opened; the defaults reach a broker on localhost.
/// </summary>
public static class RmqConnectionSettings
{
    public static string HostName { get; set; } = "localhost";
    public static int Port { get; set; } = 5672;
    public static string UserName { get; set; } = "guest";
    public static string Password { get; set; } = "guest";
    public static string VirtualHost { get; set; } = "/";
}
