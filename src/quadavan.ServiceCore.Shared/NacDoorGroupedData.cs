/*
 * Describes one door's configuration as NacDoorGroupedData, a container for four sections: access
 * timing, shunt, antipassback and egress settings, hardware mappings, and alarm control. It also
 * holds timezone segment lists and an optional event flag trigger. NacLiftGroupedData reuses the
 * access, hardware and alarm sections, so changes to them reach lifts as well. Times are ushorts
 * or bytes with no unit or range set here, and several timezone and region fields are nullable so
 * they can stay unassigned.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{

    /// <summary>
    /// Access timing and options: AccessOptions is a 32-bit flag word, and OverrideTimezone and
    /// LowSecurityTimezone are nullable ushorts that stay null when unset.
    /// </summary>
    public class NacDoorAccessOptionsData
    {
        public ushort AccessTime { get; set; }

        public ushort ExtendedAccessTime { get; set; }

        public uint AccessOptions { get; set; }

        public ushort DualCustodyTime { get; set; }

        public ushort CardPinTime { get; set; }

        public ushort RollerDoorUpTime { get; set; }

        public ushort RollerDoorDownTime { get; set; }

        public ushort PreLockTime { get; set; }

        public ushort PostLockTime { get; set; }

        public ushort? OverrideTimezone { get; set; }


        public byte RandomPercentage { get; set; }

        public ushort RandomLockoutTime { get; set; }

        public ushort? LowSecurityTimezone { get; set; }
    }

    /// <summary>
    /// Shunt, antipassback and egress settings in one record; NacInRegion and NacOutRegion are
    /// nullable bytes and EgressTimezone is a nullable ushort.
    /// </summary>
    public class NacDoorShuntPassbackEgressData
    {
        public byte ShuntType { get; set; }

        public ushort ShuntTime { get; set; }

        public ushort ExtendedShuntTime { get; set; }

        public ushort WarningTime { get; set; }
        public byte ShuntOptions { get; set; }

        public byte Antipassback { get; set; }

        public byte? NacInRegion { get; set; }

        public byte? NacOutRegion { get; set; }

        public ushort AntipassbackTime { get; set; }

        public ushort? EgressTimezone { get; set; }

        public byte EgressType { get; set; }

        public byte EgressOptions { get; set; }

        public byte AntipassbackOptions { get; set; }
    }

    /// <summary>
    /// Maps each door role to a NacMappingData: two lock relays, two door inputs, force, warning
    /// and DOTL relays, an egress input and three external interlock inputs. None has an
    /// initializer, so any mapping left unset is null at runtime.
    /// </summary>
    public class NacDoorHardwareOptionsData
    {

        public byte LockType { get; set; }

        public NacMappingData LockRelay1 { get; set; }

        public NacMappingData LockRelay2 { get; set; }

        public NacMappingData DoorInput1 { get; set; }

        public NacMappingData DoorInput2 { get; set; }

        public NacMappingData ForceRelay { get; set; }

        public NacMappingData WarningRelay { get; set; }

        public NacMappingData DOTLRelay { get; set; }

        public NacMappingData EgressInput { get; set; }

        public byte LocalInterlocks { get; set; }

        public NacMappingData ExternalInterlockInput1 { get; set; }

        public NacMappingData ExternalInterlockInput2 { get; set; }

        public NacMappingData ExternalInterlockInput3 { get; set; }
    }


    /// <summary>
    /// Alarm control for a door's in and out readers: each side has a mode byte and its own list of
    /// level bytes, and AuthorisedRAS is nullable.
    /// </summary>
    public class NacDoorAlarmControlData
    {

        public byte InReadersAlarmControlMode { get; set; }

        public byte OutReadersAlarmControlMode { get; set; }

        public ushort MultiBadgeTime { get; set; }


        public byte? AuthorisedRAS { get; set; }

        public byte AlarmControlOption { get; set; }
        public IList<byte> InAlarmControlLevels { get; set; }
        public IList<byte> OutAlarmControlLevels { get; set; }

        public byte AlarmControlOption2 { get; set; }


    }

    /// <summary>
    /// A door event trigger with a flag byte, a trigger time and an optional camera; it has the
    /// same shape as DoorEventFlagTriggerData but calls the time TriggerTime.
    /// </summary>
    public class NacDoorEventTrigger
    {
        public byte DoorEventFlag { get; set; }
        public ushort TriggerTime { get; set; }

        public byte? PreferredCamera { get; set; }

    }    

    public class NacDoorGroupedData
    {
        public NacDoorAccessOptionsData AccessOptionsData { get; set; }

        public NacDoorShuntPassbackEgressData ShuntPassbackEgressData { get; set; }

        public NacDoorHardwareOptionsData HardwareOptionsData { get; set; }

        public NacDoorAlarmControlData AlarmControlData { get; set; }

        /// <summary>
        /// These segment lists sit beside the override and low-security timezone numbers held in
        /// AccessOptionsData; both have no initializer and start null.
        /// </summary>
        public IList<TimezoneSegment> OverrideTzSegments { get; set; }

        public IList<TimezoneSegment> LowSecurityTzSegments { get; set; }

        public DoorEventFlagTriggerData? EventFlagTriggerData { get; set; }


      
    }

  
}
