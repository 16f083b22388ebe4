using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    // Names the SendConfig commands use and no file of the source defines. Their numbers are
    // not in the source: each comes from what the callers and the matching retrieve code say.

    internal enum PacketReceived : byte
    {
        /// <summary>Interface settings of a comms hardware device: the record RetrieveCommsHardwareConfig asks for.</summary>
        InterfaceSettings = Header.CommsHardware,
    }

    internal enum CommsHardwareInterfaceType : byte
    {
        /// <summary>
        /// The dual-SIM GSM interface: RetrieveCommsHardwareConfig decodes the same layout (SIM 1, SIM 2,
        /// flags, toggle schedule) under this interface type.
        /// </summary>
        Gsm = SubHeader._4GInterfaceType,
    }

    internal enum DgpFlag : byte
    {
        /// <summary>RetrieveDgpConfig clears bit 7 to stop polling a DGP whose type does not match.</summary>
        Polled = 0x80,
    }

    internal enum SubPacketType : byte
    {
        /// <summary>NAC floor groups: the sub-header the NAC frames of SendFloorGroupConfig start with.</summary>
        SubHeader = TecomProtocol.SubHeader.FloorGroup,
    }

    internal static class CPCommands
    {
        internal enum CommandCode : byte
        {
            /// <summary>Programs UltraSync option records: the record type RetrieveUltraSyncOptionsConfig asks for.</summary>
            PROGRAM_DATA = Header.UltraSyncOptsDownloadRequest,
        }
    }
}

namespace quadavan.Services.SendConfig
{
    internal enum HolidayType : byte
    {
        /// <summary>RetrieveHolidayConfig stores holiday records under config sub-type 0.</summary>
        YearHoliday = 0,
    }

    internal enum ControlFlag : byte
    {
        /// <summary>Sent after the last user so that the panel keeps its user cache.</summary>
        CONTROL_FLAG_DONT_INITIALIZE_USER_CACHE = 0x01,
    }

    internal static class BusConfigExtensions
    {
        /// <summary>The reader protocol of a bus: the low three bits of its ProtocolId (1 is OSDP).</summary>
        public static byte GetProtocol(this byte protocolId) => (byte)(protocolId & 0x07);
    }
}

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// How a MELLALIO map row ties a cardholder to a MELLALIO (UpdateMellalioUsersConfig): a primary
    /// map points at the cardholder's UAG, an additional map at the cardholder itself.
    /// </summary>
    internal enum CardHolderUAGMapTypeEnum
    {
        Additional = MELLALIOMapType.Cardholder,
        Primary = MELLALIOMapType.UAG,
    }
}
