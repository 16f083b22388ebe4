/*
 * Fetches the NAC options record for one DGP and serves as the base for the NAC system readers,
 * which set their own _header and _subHeader and override DecodePacket. ExecuteCommandAsync sends
 * a single get-config request and stores the first parsed response. Decoding merges the options
 * into the grouped JSON already stored for that DGP and may rename the controller's device record.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacOptionsConfig : RetrieveCommonSingleConfig
    {
        protected SubHeader _subHeader;
        /// <summary>
        /// Holds the last name read, which both GetDeviceName and DecodePacket set.
        /// </summary>
        private string _name;

        public RetrieveNacOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.NAC_System;
            _subHeader = SubHeader.NAC_Options;
        }
        protected override string GetParentUid()
        {
            // The start UID's device number is the DGP number, so the parent is that DGP's device
            // UID on this controller.
            int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            return UidHelper.BuildDeviceUid(DeviceType.NACDGP, _controllerData.Id, dgpNo);
        }

        protected override string GetDeviceName(byte[] packet)
        {
            _name = TcUtility.GetName(packet, 56, ServiceConsts.THIRTY_NAME);
            return _name;
        }

        protected NacGroupedData LoadNacGroupedData()
        {
            // Get the DGP that is being requested - has to be a standard DGP
            int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            // Finds the config of the non-deleted DGP device at this address under the controller.
            // If none exists or its ConfigData is empty, an empty NacGroupedData comes back, so
            // callers can fill one section without losing the others.
            var query = from dev in _dbContext.Devices
                        join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                        where dev.ParentId == _controllerData.Id
                            && dev.Type == DeviceType.NACDGP
                            && dev.Address == dgpNo
                            && dev.IsDeleted == false
                        select new { cfg.ConfigData };
            var result = query.FirstOrDefault();
            if (result != null && !string.IsNullOrEmpty(result.ConfigData))
            {
                return JsonSerializer.Deserialize<NacGroupedData>(result.ConfigData)!;
            }
            return new NacGroupedData();
        }

        protected override string DecodePacket(byte[] packet)
        {
            NacOptionsData data = new NacOptionsData();
            int index = 3;
            data.RelayController = TcUtility.GetByte(packet, ref index);
            data.ControllerOptions = TcUtility.GetByte(packet, ref index);
            // These 32-bit reads don't take index by ref, so index is moved by 4 by hand. Tamper,
            // mains fail and low battery sit at offsets 5, 9 and 13.
            data.TamperRelay = TcUtility.GetUInt32NacDevice(packet, index);
            index += 4;
            data.MainFail = TcUtility.GetUInt32NacDevice(packet, index);
            index += 4;
            data.LowBattery = TcUtility.GetUInt32NacDevice(packet, index);
            index += 4;
            data.EolResistor = TcUtility.GetByte(packet, ref index);
            data.Bus1Format = TcUtility.GetByte(packet, ref index);
            data.Bus1Baud = TcUtility.GetByte(packet, ref index);
            // Each key is 16 bytes, putting bus 1's key at 20 to 35 and bus 2's at 38 to 53. That
            // leaves siren at 54, duress at 55 and the name at 56, the offset GetDeviceName also
            // uses.
            byte encKeyLen = 16;
            data.Bus1EncKey = TcUtility.GetName(packet, index, encKeyLen);
            index += encKeyLen;
            data.Bus2Format = TcUtility.GetByte(packet, ref index);
            data.Bus2Baud = TcUtility.GetByte(packet, ref index);
            data.Bus2EncKey = TcUtility.GetName(packet, index, encKeyLen);
            index += encKeyLen;
            data.SirenMode = TcUtility.GetByte(packet, ref index);
            data.DuressMode = TcUtility.GetByte(packet, ref index);
            _name = Encoding.UTF8.GetString(packet, index, ServiceConsts.THIRTY_NAME).Trim('\0');
            
            // Update Device Name
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // The controller's own device record is renamed, and its cache is cleared in a
                // task that is not awaited.
                Device? entity = _dbContext.Devices.FirstOrDefault(item => item.Id == _controllerData.Id);
                if (entity != null && IsNameDifferent(entity.Name, _name))
                {
                    entity.Name = _name;
                    _dbContext.Devices.Update(entity);
                    _dbContext.SaveChanges();
                    Task.Run(async () => {
                        return await EventServiceClient.ClearDeviceCacheAsync(entity.DeviceUid);
                    });
                }
            }
            NacGroupedData nacData = LoadNacGroupedData();
            nacData.OptionsData = data;
            return JsonSerializer.Serialize(nacData);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            int dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            List<byte> subpacket = new List<byte>();
            subpacket.Add((byte)_header);
            subpacket.Add((byte)_subHeader);

            List<byte> packet = new List<byte>();
            packet.Add((byte)CommandClass.CMD_GET_CONFIG_RECORD);
            // The length byte counts only the header and sub header, so it is 2.
            packet.Add((byte)subpacket.Count);
            packet.AddRange(subpacket);

            // DGP 16 is the standard DGP and is sent as is, while any other number is wrapped with
            // a unit shell header for that DGP.
            if (dgpNo != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, dgpNo);
            }

            // Execute command
            byte[]? responsePacket = await SendToController(packet.ToArray());
            // A null response means no reply, while an empty parse still returns TN_OK with
            // nothing stored.
            if (responsePacket == null)
            {
                return ErrorCode.TN_CONTROLLER_NOT_RESPONDING;
            }
            List<byte[]> packetList = ParseResponsePacket(responsePacket);
            if (packetList.Count > 0)
            {
                // Only the first parsed packet is stored, with 0 as the second argument.
                await StoreRecord(packetList[0], 0);
            }
            return ErrorCode.TN_OK;
        }

        protected override int GetConfigSubType(byte[] d)
        {
            return 0;
        }

    }
}
