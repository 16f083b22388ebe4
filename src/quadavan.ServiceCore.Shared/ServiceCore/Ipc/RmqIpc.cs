using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using quadavan.ServiceCore.Configs;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc;

/// <summary>
/// Base of the RabbitMQ endpoints: opens a channel on a connection shared by name within the
/// process. IsValid stays false when the broker cannot be reached; the endpoint never throws for it.
/// </summary>
public abstract class RmqIpc : IRmqIpcCommon
{
    private static readonly ConcurrentDictionary<string, IConnection> _connections = new();
    private static readonly SemaphoreSlim _connectionSem = new(1, 1);

    protected readonly ServiceSettings? _serviceSettings;
    protected readonly ILogger? _logger;
    protected readonly SemaphoreSlim _channelSem = new(1, 1);
    protected readonly string _connectionName;
    protected IChannel _channel;
    protected bool _valid;
    protected string _queueName;

    protected RmqIpc(ServiceSettings? serviceSettings, string connectionName = RmqIpcConstants.DefaultConnectionName)
    {
        _serviceSettings = serviceSettings;
        _connectionName = connectionName;
        _logger = ServiceLogger.Instance.GetLogger();
    }

    public string QueueName => _queueName;

    /// <summary>
    /// Options of the channel ConnectAsync opens; null gives the broker defaults.
    /// </summary>
    protected virtual CreateChannelOptions? ChannelOptions => null;

    public bool IsValid => _valid && _channel != null && _channel.IsOpen;

    /// <summary>
    /// A fanout exchange type gets the fanout exchange, a direct one the default exchange (which
    /// routes to the queue of that name); any other type gets the topic exchange.
    /// </summary>
    public static string GetExchangeName(string exchangeType) =>
        exchangeType == ExchangeType.Fanout ? RmqSettings.ExchangeName.Fanout : exchangeType == ExchangeType.Direct ? string.Empty : RmqSettings.ExchangeName.Topic;

    public virtual async Task ConnectAsync()
    {
        try
        {
            var connection = await GetConnectionAsync(_connectionName);
            _channel = await connection.CreateChannelAsync(ChannelOptions);
            _valid = true;
        }
        catch (Exception ex)
        {
            _logger?.LogError("[mq] Failed to connect to message broker: " + ex.Message);
            _valid = false;
        }
    }

    /// <summary>
    /// Logs only when the service settings ask for message queue details.
    /// </summary>
    protected void OutputLog(string message)
    {
        if (_serviceSettings?.LogMessageQueueDetails == true)
        {
            _logger?.LogInformation(message);
        }
    }

    private static async Task<IConnection> GetConnectionAsync(string connectionName)
    {
        await _connectionSem.WaitAsync();
        try
        {
            if (_connections.TryGetValue(connectionName, out var connection) && connection.IsOpen)
                return connection;

            var factory = new ConnectionFactory
            {
                HostName = RmqConnectionSettings.HostName,
                Port = RmqConnectionSettings.Port,
                UserName = RmqConnectionSettings.UserName,
                Password = RmqConnectionSettings.Password,
                VirtualHost = RmqConnectionSettings.VirtualHost,
                AutomaticRecoveryEnabled = true
            };
            connection = await factory.CreateConnectionAsync(connectionName);
            _connections[connectionName] = connection;
            return connection;
        }
        finally
        {
            _connectionSem.Release();
        }
    }
}
