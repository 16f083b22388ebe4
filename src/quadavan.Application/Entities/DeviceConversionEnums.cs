namespace quadavan.Entities
{
    // Names the device conversions (WmsDevicesAppService.DiscoveryConversion.cs) use and no file of the source
    // defines. Where the source shows a number it is used (SetToNone in WmsDevicesAppService.ControllerConfigAndAssets.cs
    // writes Location 1 and Slot 0 for "bus, no slot"; the services' ControllerServiceHandler converts
    // times with bit 0x80 / mask 0x7F, alarm options 3 -> 0 and 4 -> 3, card formats 2 -> 1 and
    // 4 -> 2); the other members are numbered in order.

    /// <summary>CommsHardwareGroupData.InterfaceType of an expansion device.</summary>
    public enum InterfaceType : byte
    {
        Onboard = 0,
        Rs232 = 1,
        HalfDuplex = 2,
        Mx490 = 3,
    }

    /// <summary>CommsHardwareGroupData.SimFlags bits a discovery conversion sets.</summary>
    public enum SimDiscoveryFlags : byte
    {
        Device = 0x02,
    }

    /// <summary>CommsPathGroupData.CommonData.Location of a comms path.</summary>
    public enum PathType
    {
        Bus = 1,
        ExpansionDevice1 = 2,
        ExpansionDevice2 = 3,
        ExpansionDevice3 = 4,
        UltraSyncV8 = 5,
    }

    /// <summary>CommsPathGroupData.CommonData.Slot of a comms path (V8 serial slots, then V10's).</summary>
    public enum BusSlot
    {
        Null = 0,
        Serial1 = 1,
        Serial2 = 2,
        Serial3 = 3,
        Serial4 = 4,
        V10Serial1 = 5,
        V10Serial2 = 6,
        V10Serial3 = 7,
        V10Serial4 = 8,
    }

    /// <summary>
    /// V8 values: the SubType of a panel's V8 UltraSync options record, and the exit button timer
    /// byte (bit 0x80 set: the low 7 bits are minutes).
    /// </summary>
    public enum UltraSyncV8 : ushort
    {
        UltraSyncOptionV8 = 1,
        ExitButtonTimerMask = 0x7F,
        ExitButtonMsb = 0x80,
    }

    /// <summary>BusConfigData.ProtocolId values of a reader bus (the callers assign them as bytes).</summary>
    public static class BusProtocolId
    {
        public const byte V8POWER = 1;
    }

    /// <summary>Door alarm control option of a V8 door and of a NAC door.</summary>
    public enum DoorAlarmControlOption : byte
    {
        NoAlarmControl = 0,
        AlarmControlWithButton = 3,
        AlarmControlNoLatch2 = 3,
        AlarmControlNoLatch = 4,
    }

    /// <summary>Card format of a V8 (4DC) reader.</summary>
    public enum HidCardFormat : byte
    {
        Automatic = 0,
        Wiegand = 2,
        Facility4 = 4,
    }

    /// <summary>Card format of a NAC door reader.</summary>
    public enum DoorCardFormat : byte
    {
        Automatic = 0,
        Wiegand = 1,
        Facility4 = 2,
    }
}
