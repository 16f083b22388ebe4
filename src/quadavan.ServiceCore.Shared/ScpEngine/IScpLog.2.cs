/*
 * Log categories and the sink the serial driver uses to report messages and comm state changes.
 */
namespace ScpEngine
{
    public enum LogType
    {
        Status = 0,
        LogInfo,
    }

    public interface IScpLog
    {
        void LogMessage(string msg, LogType logType);
        void SetCommState(CommState commsState);
    }
}
