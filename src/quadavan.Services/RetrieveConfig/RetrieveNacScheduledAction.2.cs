/*
 * Decodes a NAC scheduled action reply into NacScheduledActionData JSON and records in the shared
 * _deviceEnabled field whether the item is enabled. Fields are read in sequence from offset 4:
 * item identity, flags, start and end dates, active days, start time, a 32-bit activation time,
 * then the start and end actions.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute((byte)DeviceType.NacScheduledActionItem)]
    internal class RetrieveNacScheduledAction : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacScheduledAction(ICommsConnection commsConnection) : base(commsConnection, true)
        {
            _header = GalbevexProtocol.Header.ZonesAssignments;
            _subHeader = GalbevexProtocol.SubHeader.NacScheduledAction;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new NacScheduledActionData();
            var index = 4;

            data.ItemType = TcUtility.GetByte(packet, ref index, 0);

            // The raw 16-bit item number and the parent number taken from the request's StartUid
            // are passed to GetDoorNoForNac. The result is cast to byte, so only its low eight
            // bits reach ItemNumber.
            data.ItemNumber = (ushort)(byte)TcUtility.GetDoorNoForNac((int)TcUtility.GetUInt16(packet, ref index), UidHelper.GetParentNumber(_msg.StartUid));
            data.ItemSubNumber = TcUtility.GetUInt16(packet, ref index);

            var flags = TcUtility.GetByte(packet, ref index, 0);
            data.Flags = flags;
            // Only bit 0 of the flags sets _deviceEnabled. The full byte is still kept in Flags.
            _deviceEnabled = (flags & 0x0001) != 0;

            data.StartDay = TcUtility.GetByte(packet, ref index, 0);
            data.StartMonth = TcUtility.GetByte(packet, ref index, 0);
            int startYear = TcUtility.GetByte(packet, ref index, 0);
            // Each year is one byte counted from 2000, so 24 becomes 2024. Zero stays 0 rather
            // than becoming 2000.
            if (startYear > 0)
            {
                startYear += 2000;
            }
            data.StartYear = startYear;
            data.EndDay = TcUtility.GetByte(packet, ref index, 0);
            data.EndMonth = TcUtility.GetByte(packet, ref index, 0);
            int endYear = TcUtility.GetByte(packet, ref index, 0);
            if (endYear > 0)
            {
                endYear += 2000;
            }
            data.EndYear = endYear;
            data.ActiveOnDays = TcUtility.GetByte(packet, ref index, 0);
            data.StartHour = TcUtility.GetByte(packet, ref index, 0);
            data.StartMin = TcUtility.GetByte(packet, ref index, 0);
            data.ActivationTime = TcUtility.GetUInt32(packet, index);
            // This GetUInt32 overload does not move index, so the four bytes are skipped by hand.
            index += 4;
            data.StartAction = TcUtility.GetByte(packet, ref index, 0);
            data.EndAction = TcUtility.GetByte(packet, ref index, 0);

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }
    }
}
