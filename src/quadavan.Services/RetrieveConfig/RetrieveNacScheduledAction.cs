using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.NacScheduledAction)]
internal class RetrieveNacScheduledAction : RetrieveSubHeaderDeviceConfig
{
    public RetrieveNacScheduledAction(ICommsConnection commsConnection)
        : base(commsConnection, true)
    {
        _header = Header.DEVICE_CONFIG_READ_ALL_2;
        _subHeader = SubHeader.SCHEDULED_ACTION_CONFIG;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacScheduledActionData scheduledActionData = new NacScheduledActionData();

        // The item number conversion below reads the parent number from _msg.StartUid, so _msg
        // must be set before decoding. The (byte) cast keeps only the low 8 bits of the converted
        // number.
        int index = 4;

        // 4   Item Type
        scheduledActionData.ItemType = TcUtility.GetByte(packet, ref index);

        // Item No,
        scheduledActionData.ItemNumber = (byte)TcUtility.GetDoorNoForNac(TcUtility.GetUInt16(packet, ref index), UidHelper.GetParentNumber(_msg!.StartUid));

        // Item Sub No,
        scheduledActionData.ItemSubNumber = TcUtility.GetUInt16(packet, ref index);

        // Flags
        byte flags = TcUtility.GetByte(packet, ref index);
        // The raw flags byte is stored unchanged; only bit 0 is also copied into _deviceEnabled.
        scheduledActionData.Flags = flags;
        //  B0: Enabled
        _deviceEnabled = (flags & 0x01) != 0;
        //  B1: Status Reporting (O:Disable / 1:Enable)
        //      this status can be set for each device from the device form
        //  B2: Verification required
        //  B3: Carry over during midnight

        //     Start Date DDMMYY - Ascii
        scheduledActionData.StartDay = TcUtility.GetByte(packet, ref index);
        scheduledActionData.StartMonth = TcUtility.GetByte(packet, ref index);
        // A zero year stays 0 rather than becoming 2000, so an unset date stays recognisable. Any
        // other value is offset, e.g. 25 becomes 2025.
        int yr = TcUtility.GetByte(packet, ref index);
        // For year value in NAC, the year is scale relative to 2000.
        if (yr > 0)
        {
            yr += 2000;
        }

        scheduledActionData.StartYear = yr;

        //     End Date DDMMYY - Ascii
        scheduledActionData.EndDay = TcUtility.GetByte(packet, ref index);
        scheduledActionData.EndMonth = TcUtility.GetByte(packet, ref index);
        // The end year follows the same rule as the start year: 0 stays 0.
        int yr1 = TcUtility.GetByte(packet, ref index);
        if (yr1 > 0)
        {
            yr1 += 2000;
        }

        scheduledActionData.EndYear = yr1;

        //  Active on Days
        //  Bit0: Monday
        //  Bit1: Tuesday
        //  Bit2: Wednesday
        //  Bit3: Thursday
        //  Bit4: Friday
        //  Bit5: Saturday
        //  Bit6: Sunday
        //  Bit7: Holiday - no 
        scheduledActionData.ActiveOnDays = TcUtility.GetByte(packet, ref index);

        //  Hour - Ascii
        scheduledActionData.StartHour = TcUtility.GetByte(packet, ref index);
        //  Minute - Ascii
        scheduledActionData.StartMin = TcUtility.GetByte(packet, ref index);

        // This overload does not advance the index, so the explicit 4-byte step is needed. Without
        // it, StartAction and EndAction would be read from the wrong bytes.
        scheduledActionData.ActivationTime = TcUtility.GetUInt32(packet, index);
        index += 4;

        scheduledActionData.StartAction = TcUtility.GetByte(packet, ref index);
        scheduledActionData.EndAction = TcUtility.GetByte(packet, ref index);

        return JsonSerializer.Serialize(scheduledActionData, (JsonSerializerOptions?)null);
    }
}
