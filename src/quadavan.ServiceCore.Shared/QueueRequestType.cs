/*
 * Kinds of queued request. SendInProgressMarker sits at 101, apart from the block running from 0
 * to 12.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum QueueRequestType
    {
        ControlActionRequest = 0,
        SendConfigRequest = 1,
        RetrieveConfigRequest = 2,
        RecallStatusRequest = 3,
        /// <summary>
        /// A new member must avoid 0 to 12 and 101, because a repeated value would make two names
        /// equal.
        /// </summary>
        SendInProgressMarker = 101,
        // Named by the callers (values chosen here).
        ControlAction = 4,
        RetrieveConfiguration = 5,
        RetrieveDeviceStatus = 6,
        RetrieveOffline = 7,
        RetrieveOnline = 8,
        SendCommand = 9,
        SendConfiguration = 10,
        SendConfigurationV8 = 11,
        SetControl = 12,
    }
}
