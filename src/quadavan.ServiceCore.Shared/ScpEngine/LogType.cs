/*
 * Kind of log message; the serial driver logs everything as LogInfo.
 */
namespace ScpEngine;

public enum LogType
{
    Status,
    LogInfo,
}
