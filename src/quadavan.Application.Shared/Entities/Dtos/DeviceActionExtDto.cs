using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    using System.Collections.Generic;
    using quadavan.ServiceCore.Shared;

    /// <summary>
    /// For Hub-Endpoint, Api-Endpoint
    /// Hub uses <see cref="DeviceType">DeviceType</see> to filter out AccessPanel and EdgeReader
    /// Api uses <see cref="CommandAction">CommandAction</see> to routing
    /// </summary>
    public class ControllerDeviceType
    {
        public int ControllerId { get; set; }
        public IList<string> DeviceUids { get; set; }
    }

    /// <summary>
    /// Groups devices by controller for one action on one device type under a parent type.
    /// </summary>
    public class DeviceActionType
    {
        public DeviceType DeviceType { get; set; }
        public DeviceType ParentDeviceType { get; set; }
        public CommandAction DeviceAction { get; set; }
        public IList<ControllerDeviceType> ControllerDevices { get; set; }
    }

    /// <summary>
    /// Adds the event codes to record for the action.
    /// </summary>
    public class DeviceActionStoreType : DeviceActionType
    {
        public IList<EventCode> Statuses { get; set; }
    }
}
