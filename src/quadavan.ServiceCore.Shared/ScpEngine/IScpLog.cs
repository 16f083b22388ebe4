/*
 * Sink the serial driver uses to log text and publish connection-state changes.
 */
namespace ScpEngine;

public interface IScpLog

{
    void LogMessage(string msg, LogType logType);

    void SetCommState(CommState commsState);

}
