using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// RequestType values of the UmsRequestQueue rows that the send workers drain: the
    /// QueueRequestType values that the data service (DataServiceHandler) writes them with,
    /// control actions (DeviceActionMsg) for SendActionWorker, send-configuration requests
    /// (SendConfigMsg) for SendDataWorker, and the in-progress marker that SendDataWorker leaves queued.
    /// </summary>
    internal static class RequestType
    {
        public const short SendAction = (short)QueueRequestType.ControlAction;
        public const short DeviceCommand = (short)QueueRequestType.SendConfiguration;
        public const short SendConfig = (short)QueueRequestType.SendInProgressMarker;
    }

    /// <summary>
    /// RequestType values of the retrieve and recall rows that RetrieveDataWorker drains: the
    /// values that the data service queues them with (and RetrieveConfigDataHandler for a retrieve).
    /// </summary>
    internal static class CmdTypeDef
    {
        public const short RetrieveConfigData = (short)QueueRequestType.RetrieveConfiguration;
        public const short RecallStatus = (short)QueueRequestType.RetrieveDeviceStatus;
    }

    /// <summary>
    /// Message priority of the events the comms workers raise about their own runs (start and end
    /// of a retrieve): the status-changed priority that RaiseEventAsync takes by default.
    /// </summary>
    internal enum CommonEventDescriptor : byte
    {
        SoftwareComms = (byte)RawEventPriority.StatusChanged
    }

    /// <summary>
    /// Comms hardware (GPU) unit and status request codes, as the older RecallCommsHardwareStatus
    /// and RecallCommsPathStatus wrote them as numbers.
    /// </summary>
    internal enum GpuType
    {
        CH = 112
    }

    internal enum GpuStatus : byte
    {
        FreshData = 15,
        Cached = 16,
        Query = 18
    }
}
