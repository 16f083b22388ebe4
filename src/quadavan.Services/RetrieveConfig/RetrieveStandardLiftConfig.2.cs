/*
 * Turns one standard-lift record into StandardLiftData JSON and makes sure a floor record exists
 * for each floor relay in use. In this layout a remote RAS byte comes first, which moves the
 * enabled byte to offset 5; the door layout has it at offset 4. DecodePacket and StoreRecord both
 * set the shared _deviceEnabled field from that byte, and it is not serialized with the lift data.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Retrieve the Standard Lift configuration from a controller
    /// </summary>
    [Config(DeviceType.StandardLift)]
    internal class RetrieveStandardLiftConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// Uses the base default for cleanUp.
        /// </summary>
        public RetrieveStandardLiftConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.DeviceOptions;
            _subHeader = SubHeader.StandardLift;
        }

        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new StandardLiftData();
            var opIndex = 4;
            data.RemoteRas = TcUtility.GetByte(packet, ref opIndex);
            //isEnabled
            _deviceEnabled = TcUtility.GetByte(packet, ref opIndex) > 0;
            data.LocalAccessTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.RemoteAccessTime = TcUtility.GetUInt16(packet, ref opIndex);
            data.OverrideFloorGroup = TcUtility.GetByte(packet, ref opIndex);
            data.SecurityFloorGroup = TcUtility.GetByte(packet, ref opIndex);
            data.SecurityEventFlag = TcUtility.GetByte(packet, ref opIndex);
            data.FloorRelays = new List<ushort>();
            // Ten two-byte relay numbers follow, 20 bytes in all. A zero relay means the floor
            // slot is unused; slot i maps to floor i + 1. For example, index 2 with relay 7 calls
            // CheckAndCreateFloorsRecord(3, record).
            for (int i = 0; i<10; i++)
            {
                var relay = TcUtility.GetUInt16(packet, ref opIndex);
                data.FloorRelays.Add(relay);

                if (relay > 0)
                {
                    // Takes the record number from offset 3 of the packet, not from the running
                    // index.
                    var deviceNumber = GetCurrentRecord(packet);
                    CheckAndCreateFloorsRecord(i + 1, deviceNumber);
                }
            }
            data.LocalReaderLocation = TcUtility.GetByte(packet, ref opIndex);
            data.RemoteReaderLocation = TcUtility.GetByte(packet, ref opIndex);

            return JsonSerializer.Serialize(data);
        }

        protected override Task StoreRecord(byte[] packet, int recordNo)
        {
            // Offset 5 because byte 4 holds the remote RAS; the read does not change the packet.
            var opIndex = 5;
            _deviceEnabled = (TcUtility.GetByte(packet, opIndex) > 0);
            return base.StoreRecord(packet, recordNo);
        }
    }
}
