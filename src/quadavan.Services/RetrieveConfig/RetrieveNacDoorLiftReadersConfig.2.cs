/*
 * Reads the reader configuration of one door/lift controller group from a panel and keeps the
 * database in step with it. ExecuteCommandAsync sends one sequential request per pass and resumes
 * from the record after the last one the base class reports, until the end device of the message
 * range is passed or the base signals a stop. Each response is turned into a JSON reader record by
 * DecodePacket, with its name taken by GetDeviceName. Afterwards every number still held in the
 * base class's _requestList has its reader device row deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon;
using quadavan.ServiceCore;
using quadavan.Entities;
using quadavan.ServiceCommon.Shared;
using Microsoft.Extensions.Logging.Abstractions;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftReadersConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// Group number 16 means no unit shell header and no renumbering of the group. Any other
        /// value is set through DgpNumber before ExecuteCommandAsync runs.
        /// </summary>
        private int _dgpNo = 16;

        public RetrieveNacDoorLiftReadersConfig(ICommsConnection commsConnection)
            : base(commsConnection, true)
        {
            _header = GalbevexProtocol.Header.NAC_LIFT_SEQUENTIAL;
            _subHeader = GalbevexProtocol.SubHeader.LIFT_UPDATE_READER_CFG;
        }

        public int DgpNumber { set { _dgpNo = value; } }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number of a response is the byte at offset 4.
            return TcUtility.GetByte(packet, 4, 0x00);
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            // A shell header is added only for groups other than 16.
            if (_dgpNo != 16)
                GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            int iRet;

            // Issue #91208
            if (_header == GalbevexProtocol.Header.UNKNOWN)
                return ErrorCode.INVALID_COMMAND;

            // The end and start device numbers of the range come from the message UIDs. They are
            // cast to bytes when sent, so values above 255 wrap.
            var iToRec = UidHelper.GetDeviceNumber(_msg.EndUid);
            int iCurDev = UidHelper.GetDeviceNumber(_msg.StartUid);

            int iCurDgp = UidHelper.GetParentNumber(_msg.StartUid);
            // Turns a panel-wide group number into a position inside the unit. With _dgpNo 2 the
            // base is (2-1)*4+17 = 21, so a parent number of 22 becomes 22-21+1 = 2.
            if (_dgpNo != 16)
                iCurDgp = iCurDgp - ((_dgpNo - 1) * 4 + 17) + 1;

            // A do-while sends at least one request, even when the start device is beyond the end
            // device.
            do
            {
                var commandBytes = new List<byte>();
                commandBytes.Add((byte)_header);
                commandBytes.Add((byte)_subHeader);
                commandBytes.Add((byte)iCurDgp);
                commandBytes.Add((byte)iCurDev);
                commandBytes.Add((byte)iToRec);

                // -1 ends the loop early. Any other result is taken as the last device number
                // received, and the next pass starts one past it.
                iRet = await RetrieveConfigDataAsync(commandBytes);
                if (iRet == -1)
                    break;

                iCurDev = iRet + 1; // Get Next Device
            }
            while (iCurDev <= iToRec);

            // The deletion runs even when the loop stopped on -1.
            await RemoveReadersNotInPanel();

            return ErrorCode.SUCCESS;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The name starts at offset 28, right after the card format byte read in DecodePacket.
            return TcUtility.GetName(packet, 28, 30);
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            NacDoorLiftReaderData data = new NacDoorLiftReaderData();

            // Field layout from offset 5: bus, sub-address, a 16-bit device number, options, 16
            // LCD/RAS LED bytes, then the Wiegand LED options and the card format. The read ends
            // at offset 27.
            int index = 5;
            data.Bus = TcUtility.GetByte(packet, ref index, 0x00);
            data.SubAddress = TcUtility.GetByte(packet, ref index, 0x00);
            data.DeviceNumber = TcUtility.GetUInt16(packet, ref index);
            data.ReaderOptions = TcUtility.GetByte(packet, ref index, 0x00);
            data.LcdRasLeds = new List<byte>();
            for (int i = 0; i < 16; ++i)
            {
                data.LcdRasLeds.Add(TcUtility.GetByte(packet, ref index, 0x00));
            }
            data.WiegandLedOptions = TcUtility.GetByte(packet, ref index, 0x00);
            data.CardFormat = TcUtility.GetByte(packet, ref index, 0x00);

            return JsonSerializer.Serialize(data);
        }

        protected async Task RemoveReadersNotInPanel()
        {
            // The UID uses the unadjusted parent number from StartUid, not the position computed
            // in ExecuteCommandAsync.
            var iDgpId = UidHelper.GetParentNumber(_msg.StartUid);
            var iControllerId = UidHelper.GetControllerId(_msg.StartUid);
            // With an empty list nothing is removed and nothing is saved.
            if (_requestList.Count > 0)
            {
                foreach (int iReqId in _requestList)
                {
                    var readerUid = UidHelper.BuildDeviceUid(DeviceType.READER, iControllerId, iDgpId, iReqId);
                    _dbContext.Devices.RemoveRange(_dbContext.Devices.Where(x => x.DeviceUid == readerUid));
                }
                // A single save commits the removals for all listed numbers.
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
