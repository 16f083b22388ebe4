using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// One entry of a device's log: what was done (StateId, LogSubType, LogData) to which item
    /// (UIDSource) of which panel, and when (LogDate yyyy-MM-dd, LogTime HH:mm:ss).
    /// </summary>
    public class DeviceLogModel
    {
        public string PanelUid { get; set; }
        public int AccountNumber { get; set; }
        public int Source { get; set; }
        public string LogDate { get; set; }
        public string LogTime { get; set; }
        public int LogSubType { get; set; }
        public int StateId { get; set; }
        public string UIDSource { get; set; }
        public string LogData { get; set; }
    }

    /// <summary>
    /// Writes device log entries to the service log, one line each.
    /// </summary>
    public class DeviceLogService
    {
        private readonly ILogger _logger = ServiceLogger.Instance.GetLogger();

        public void WriteSendConfigLog(DeviceLogModel log)
        {
            _logger.LogInformation("Device log {PanelUid} account {AccountNumber} {LogDate} {LogTime} source {Source} state {StateId}/{LogSubType} {UIDSource}: {LogData}",
                log.PanelUid, log.AccountNumber, log.LogDate, log.LogTime, log.Source, log.StateId, log.LogSubType, log.UIDSource, log.LogData);
        }
    }
}
