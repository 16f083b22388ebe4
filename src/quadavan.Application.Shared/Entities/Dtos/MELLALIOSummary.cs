/*
 * Flat summary of a MELLALIO entry with the names of its controller and groups and their numbers.
 */
using Abp.Domain.Entities.Auditing;
using quadavan.DeviceControls;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class MELLALIOSummary
    {
        public string MellalioName { get; set; }

        public string ControllerName { get; set; }

        public string DoorGroupName { get; set; }

        public string AlarmGroupName { get; set; }

        public string FloorGroupName { get; set; }

        public int Id { get; set; }

        public int ControllerId { get; set; }

        /// <summary>
        /// These group numbers are non-nullable ints, unlike the nullable ones in the view DTOs, so
        /// a group number that is never set is 0.
        /// </summary>
        public int AlarmGroupNo { get; set; }

        public int DoorGroupNo { get; set; }

        public int FloorGroupNo { get; set; }
    }

}
