/*
 * Fetches floor input mappings for a range of record numbers and decodes each into JSON.
 * ExecuteCommandAsync takes the range and the group from the message's UIDs and requests it in
 * chunks through RetrieveConfigDataAsync. Each chunk resumes one past the last record returned,
 * until -1 comes back or the last record is passed. RemoveInputMappingsNotInPanel then deletes the
 * panel-input devices whose numbers are held in _requestList.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacLiftFloorInputMappingConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// At the default of 16, no unit shell header is added and the group number is not rebased.
        /// </summary>
        private int _dgpNo = 16;

        public RetrieveNacLiftFloorInputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.ControllerInputs;
            _subHeader = GalbevexProtocol.SubHeader.InputsConfigurationFloorInputMapping;
        }

        public int DgpNumber
        {
            set { _dgpNo = value; }
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number is taken from byte 4 of each reply.
            return TcUtility.GetByte(packet, 4);
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            if (_dgpNo != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
            }
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if (_header == 0) // not yet set common fields
            {
                return ErrorCode.InternalError;
            }

            int lastRecNo = UidHelper.GetDeviceNumber(_msg.EndUid);
            int recordNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            int dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);

            if (_dgpNo != 16)
            {
                // Rebases the parent number against NacStartDoorNo(_dgpNo). A parent number equal
                // to that start becomes 1.
                dgpNumber = dgpNumber - ServiceCoreConsts.NacStartDoorNo(_dgpNo) + 1;
            }

            // Because this is do-while, at least one request is always sent.
            do
            {
                List<byte> cmdPacket = new List<byte>
                {
                    (byte) _header,
                    (byte) _subHeader,
                    (byte) (dgpNumber),
                    (byte) (recordNo),
                    (byte) (lastRecNo)
                };

                // -1 ends the loop. Otherwise the next chunk starts after the returned record, so
                // a reply ending at record 5 makes the next request start at 6.
                int currentNo = await RetrieveConfigDataAsync(cmdPacket);
                if (currentNo != -1)
                {
                    recordNo = currentNo + 1;
                }
                else
                {
                    break;
                }
            } while (recordNo <= lastRecNo);

            await RemoveInputMappingsNotInPanel();

            return ErrorCode.NoError;
        }

        protected override string DecodePacket(byte[] packet)
        {
            NacLiftFloorInputMappingData data = new NacLiftFloorInputMappingData();

            // Bytes 0 to 4 are skipped. The mapped input is the bus address (5), the sub-address
            // (6) and a 2-byte device number (7-8).
            int startIndex = 5;

            NacMappingData mappedInput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref startIndex),
                SubAddress = TcUtility.GetByte(packet, ref startIndex),
                DeviceNumber = TcUtility.GetUInt16(packet, ref startIndex),
            };
            data.MappedInput = mappedInput;

            return JsonSerializer.Serialize(data);
        }

        protected async Task RemoveInputMappingsNotInPanel()
        {
            int parentNumber = UidHelper.GetParentNumber(_msg.StartUid);
            int controllerId = UidHelper.GetControllerId(_msg.StartUid);

            // Nothing is saved when the list is empty.
            if (_requestList.Count > 0)
            {
                foreach (int reqDevNo in _requestList)
                {
                    // Each UID is built as a PanelInput device under the start UID's controller
                    // and parent number.
                    String inputUid = UidHelper.BuildDeviceUid(DeviceType.PanelInput, controllerId, parentNumber, reqDevNo);
                    _dbContext.Devices.RemoveRange(_dbContext.Devices.Where(x => x.DeviceUid == inputUid));
                }
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
