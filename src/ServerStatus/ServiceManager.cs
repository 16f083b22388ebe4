using System;
using System.Collections.Concurrent;
using System.ServiceProcess;

namespace ServerStatus
{
    /// <summary>
    /// Reads and restarts the Windows services the form watches (panel service, event service,
    /// RabbitMQ). A state is passed to the form only when it differs from the last one read for
    /// that service, as the database and IIS checks do.
    /// </summary>
    public static class ServiceManager
    {
        private static readonly ConcurrentDictionary<string, ServerState> _lastStates = new ConcurrentDictionary<string, ServerState>();

        public static void CheckServiceStatus(string serviceName)
        {
            ServerState state;
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    state = ToServerState(serviceName, controller.Status);
                }
            }
            catch (Exception)
            {
                // A service that is not installed, or a service manager that cannot be reached,
                // shows as an error.
                state = ToServerState(serviceName, null);
            }

            if (_lastStates.TryGetValue(serviceName, out var lastState) && lastState == state)
                return;
            _lastStates[serviceName] = state;

            var form = MainForm.Instance;
            if (serviceName == MainForm._panelServiceName)
                form.OnPanelServiceStatusUpdate(state);
            else if (serviceName == MainForm._eventServiceName)
                form.OnEventServiceStatusUpdate(state);
            else if (serviceName == MainForm._rabbitMQName)
                form.OnRabbitMQStatusUpdate(state);
        }

        /// <summary>
        /// Stops the service when it is not stopped, then starts it, waiting up to
        /// timeoutMilliseconds for each step. A failure is shown in the status line and the log.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
            catch (Exception ex)
            {
                MainForm.Instance.SetStatusLabelAndLog($"An error occurred while restarting {serviceName}: {ex.Message}", true, ToServerState(serviceName, null));
            }
        }

        /// <summary>
        /// Maps a service status to the form's state of that service; null gives its error state.
        /// </summary>
        private static ServerState ToServerState(string serviceName, ServiceControllerStatus? status)
        {
            if (serviceName == MainForm._panelServiceName)
                return Pick(status, ServerState.PanelServiceRunning, ServerState.PanelServiceStopped, ServerState.PanelServicePaused,
                    ServerState.PanelServiceStarting, ServerState.PanelServiceStopping, ServerState.PanelServiceError);
            if (serviceName == MainForm._eventServiceName)
                return Pick(status, ServerState.EventServiceRunning, ServerState.EventServiceStopped, ServerState.EventServicePaused,
                    ServerState.EventServiceStarting, ServerState.EventServiceStopping, ServerState.EventServiceError);
            if (serviceName == MainForm._rabbitMQName)
                return Pick(status, ServerState.RabbitMQRunning, ServerState.RabbitMQStopped, ServerState.RabbitMQPaused,
                    ServerState.RabbitMQStarting, ServerState.RabbitMQStopping, ServerState.RabbitMQError);
            return ServerState.Unknown;
        }

        private static ServerState Pick(ServiceControllerStatus? status, ServerState running, ServerState stopped, ServerState paused,
            ServerState starting, ServerState stopping, ServerState error)
        {
            switch (status)
            {
                case ServiceControllerStatus.Running: return running;
                case ServiceControllerStatus.Stopped: return stopped;
                case ServiceControllerStatus.Paused: return paused;
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.ContinuePending: return starting;
                case ServiceControllerStatus.StopPending:
                case ServiceControllerStatus.PausePending: return stopping;
                default: return error;
            }
        }
    }
}
