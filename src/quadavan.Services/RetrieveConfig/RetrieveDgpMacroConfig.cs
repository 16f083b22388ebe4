/*
 * Decodes an output macro configuration response into a PanelMacroData JSON string, for outputs
 * belonging to the DGP whose number is the parent number in the message start UID.
 * ExecuteCommandAsync resolves that DGP number and checks that a device of a type strictly between
 * dgpDcu and dgpOsdp exists at that address under the controller; only then does it hand over to
 * the base retrieval. _dgpNo is set there and in GetDeviceUid, and AddUnitShellHeader reads it to
 * decide whether outgoing packets get a unit shell header. RemoveRequestListNotInPanel deletes
 * stored macro devices, with their sub-devices, for record numbers still left in _requestList.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.dgpOutput)]
    internal class RetrieveDgpMacroConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Stays -1 until ExecuteCommandAsync or GetDeviceUid derives it from _msg.StartUid.
        /// </summary>
        private int _dgpNo = -1;
        public RetrieveDgpMacroConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.OutputMacroConfig;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var dataObj = new PanelMacroData();
            // Fields are read from offset 3 onward: flags at 3, time at 4, output number at 5-6,
            // logic at 7, input type at 8, then four 16-bit input numbers at 9 through 16.
            int currentPos = 3;

            // Byte 3: Bit 6 Output Type, bit 7 Invert, Bits 0-3 Macro Type 
            byte outputMacroByte = TcUtility.GetByte(packet, ref currentPos);
            // Example: a flags byte of 0xC5 gives MacroType 5, OutputType 1 and InvertOutput true.
            dataObj.MacroType = (byte)(outputMacroByte & 0xf);
            dataObj.OutputType = (byte)((outputMacroByte & 0x40) > 0 ? 1 : 0);
            dataObj.InvertOutput = (outputMacroByte & 0x80) > 0;

            dataObj.MacroTime = TcUtility.GetByte(packet, ref currentPos);
            dataObj.OutputNo = TcUtility.GetUInt16(packet, ref currentPos);

            dataObj.MacroLogic = TcUtility.GetByte(packet, ref currentPos);
            dataObj.MacroInputType = TcUtility.GetByte(packet, ref currentPos);
            dataObj.Input1No = TcUtility.GetUInt16(packet, ref currentPos);
            dataObj.Input2No = TcUtility.GetUInt16(packet, ref currentPos);
            dataObj.Input3No = TcUtility.GetUInt16(packet, ref currentPos);
            dataObj.Input4No = TcUtility.GetUInt16(packet, ref currentPos);

            return JsonSerializer.Serialize(dataObj);
        }

        protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            // Recomputed on each call so the UID always uses the DGP number of the current
            // message.
            _dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, _dgpNo, recordNo);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            _dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
            // The type range is exclusive, so dgpDcu and dgpOsdp devices themselves do not match.
            var onbd = await _dbContext.Devices.FirstOrDefaultAsync(x => x.ParentId == _controllerData.Id
                && x.Type > DeviceType.dgpDcu && x.Type < DeviceType.dgpOsdp && x.Address == _dgpNo);
            if (onbd == null)
            {
                // An unregistered DGP is reported as success with nothing retrieved.
                return ErrorCode.None;
            }

            return await base.ExecuteCommandAsync();
        }

        protected override void RemoveRequestListNotInPanel()
        {
            if (_requestList.Count > 0)
            {
                foreach (var recordNo in _requestList)
                {
                    var macroUid = GetDeviceUid(DeviceType.dgpOutput, recordNo);

                    // Each deletion is saved before the next record is looked up, so the records
                    // are committed one at a time.
                    var macroDevice = _dbContext.Devices.FirstOrDefault(x => x.DeviceUid == macroUid);
                    if (macroDevice != null)
                    {
                        // Delete the config related to it
                        DeleteSubDevices(macroDevice, DeviceType.dgpOutput);
                        _dbContext.Remove(macroDevice);
                        _dbContext.SaveChanges();
                    }
                }
            }
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            // For the onboard DGP the packet is left without a unit shell header.
            if (_dgpNo != Constants.OnboardDgpNumber)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
            }
        }
    }
}
