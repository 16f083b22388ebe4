/*
 * Describes one lift as NacLiftGroupedData. It reuses the door access, hardware and alarm sections
 * and the timezone segment lists, and adds general lift options, HLL options and two byte lists
 * for override and security key override.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{


    /// <summary>
    /// General lift settings: two ushort group numbers, the mapped location of the security key and
    /// a flag byte.
    /// </summary>
    public class NacLiftGeneralData
    {
        public ushort OverrideGroup { get; set; }
        public ushort SecurityGroup { get; set; }

        public NacMappingData SecurityKeyLocation { get; set; }

        public byte LiftFlags { get; set; }
    }

    /// <summary>
    /// LandingFloors is a byte list separate from TotalFloors; nothing here keeps the two in step.
    /// </summary>
    public class NacLiftHLLOptionsData
    {
        public byte LiftBank { get; set; }

        public byte LiftCar { get; set; }

        public byte TotalFloors { get; set; }

        public byte LiftFlags { get; set; }

        public List<byte> LandingFloors { get; set; }
    }


  

    public partial class NacLiftGroupedData 
    {
        public NacDoorAccessOptionsData AccessOptionsData { get; set; }

        public NacLiftGeneralData GeneralOptionsData { get; set; }

        public NacLiftHLLOptionsData HLLOptionsData { get; set; }

        public IList<byte> Override { get; set; }

        public IList<byte> SecurityKeyOverride { get; set; }

        public NacDoorHardwareOptionsData HardwareOptionsData { get; set; }

        public NacDoorAlarmControlData AlarmControlData { get; set; }

        public IList<TimezoneSegment> OverrideTzSegments { get; set; }

        public IList<TimezoneSegment> LowSecurityTzSegments { get; set; }

        public DoorEventFlagTriggerData? EventFlagTriggerData { get; set; }
    }
}
