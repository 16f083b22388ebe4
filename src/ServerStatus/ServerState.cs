/*
 * Declares the statuses the monitor can report for the database, the IIS site, the application
 * pool, the panel and event services and RabbitMQ, with Unknown as the neutral value.
 */
namespace ServerStatus
{
    public enum ServerState
    {
        /// <summary>
        /// Unknown is the first member, so it is the default value (0) of any uninitialised
        /// ServerState; the IIS watchdog also uses it for failed or unmapped checks.
        /// </summary>
        Unknown,
        DatabaseConnected,
        DatabaseConnectionError,
        IisRunning,
        IisStopped,
        IisError,
        IisStarting,
        IisStopping,
        AppPoolRunning,
        AppPoolStopped,
        AppPoolError,
        AppPoolStarting,
        AppPoolStopping,
        PanelServiceRunning,
        PanelServiceStopped,
        PanelServicePaused,
        PanelServiceStarting,
        PanelServiceStopping,
        PanelServiceResponsive,
        PanelServiceUnResponsive,
        PanelServiceError,
        EventServiceRunning,
        EventServiceStopped,
        EventServicePaused,
        EventServiceStarting,
        EventServiceStopping,
        EventServiceResponsive,
        EventServiceUnResponsive,
        EventServiceError,
        RabbitMQRunning,
        RabbitMQStopped,
        RabbitMQPaused,
        RabbitMQStarting,
        RabbitMQStopping,
        RabbitMQResponsive,
        RabbitMQUnResponsive,
        RabbitMQError,
    }
}
