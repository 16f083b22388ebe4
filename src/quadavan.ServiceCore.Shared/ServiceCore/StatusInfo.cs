using System;

using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// Status of one device as reported through the connector.
    /// </summary>
    public interface IStatusInfo
    {
        /// <summary>
        /// UID that identifies device.
        /// </summary>
        String DeviceUid { get; set; }

        /// <summary>
        /// Must match event/status codes in DB table Cat_Event
        /// </summary>
        EventCode EventCode { get; set; }

        /// <summary>
        /// Text that goes with the event code.
        /// </summary>
        String ResourceText { get; set; }

        /// <summary>
        /// TenantId, if resolved. Device UIDs are unique across tenants, so this value theoreticaly does not been determined and returned from the connector.
        /// </summary>
        Int32? TenantId { get; set; }
    }

    /// <summary>
    /// Plain holder of IStatusInfo values with no checks of its own.
    /// </summary>
    public class StatusInfo : IStatusInfo
    {
        public string DeviceUid { get; set; }

        public EventCode EventCode { get; set; }

        public string ResourceText { get; set; }

        public int? TenantId { get; set; }
    }
}
