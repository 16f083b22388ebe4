using quadavan.ServiceCore.Shared;

namespace quadavan.ExternalController
{
    /// <summary>
    /// RequestType of the UmsRequestQueue rows that ExternalApiWorker drains for a panel: the device
    /// control actions (DeviceActionMsg) that the data service (DataServiceHandler) queues on the
    /// panel's uid.
    /// </summary>
    internal static class RequestQueueType
    {
        public const short Device = (short)QueueRequestType.ControlAction;
    }
}
