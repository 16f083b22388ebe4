using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// What an automation (AutomationId is its device) does: a command on the item DeviceUid, with
    /// its extra parameters as JSON.
    /// </summary>
    [Table("UmsAutomationAction")]
    public class AutomationAction : FullAuditedEntity, IMayHaveTenant
    {
        /// <summary>
        /// Kind of target, told by the device type in DeviceUid.
        /// </summary>
        public enum CommandType
        {
            Unknown,
            Device,
            Region,
            Report,
            Control,
            Message
        }

        public int? TenantId { get; set; }

        public int AutomationId { get; set; }

        public string DeviceUid { get; set; }

        public ControlCommand ControlCommand { get; set; }

        public string ExtraParameters { get; set; }

        public CommandType GetCommandType()
        {
            if (string.IsNullOrEmpty(DeviceUid))
            {
                return CommandType.Unknown;
            }

            switch (UidHelper.GetDeviceType(DeviceUid))
            {
                case DeviceType.Unknown:
                    return CommandType.Unknown;
                case DeviceType.ReportTemplate:
                    return CommandType.Report;
                case DeviceType.ControlFavourite:
                    return CommandType.Control;
                case DeviceType.UmsRegion:
                    return CommandType.Region;
                default:
                    return CommandType.Device;
            }
        }

        public AutomationAction Copy()
        {
            return (AutomationAction)MemberwiseClone();
        }
    }
}
