/*
 * Contract for a communications link: start and stop it, report events asynchronously, check
 * whether the interface is enabled, and raise status, state and enable events.
 */
using ScpEngine.Messages;
using System;
using System.Threading.Tasks;

namespace ScpEngine;
public interface IScpComms
{
    event EventHandler<LogEventArgs> CommsStatusUpdate;

    event EventHandler<CommState> CommsStateUpdate;

    event EventHandler CommsEnableScpInterface;

    Task StartConnection();

    void StopConnection();

    Task<bool> ReportEventAsync(ReportEventMsg reportEventMsg);

    bool IsScpEnabled();
}
