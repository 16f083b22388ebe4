/*
 * Reads the NAC mode and DGP model from the controller and merges them into the DGP's stored
 * grouped configuration, which is returned as JSON. On a NAC controller it also keeps the model on
 * DGP 16's device record in step with the response.
 */
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Net.Sockets;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacModeConfig : RetrieveNacOptionsConfig
    {
        public RetrieveNacModeConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.NAC_System;
            _subHeader = SubHeader.NAC_Mode;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // NAC_Mode request
            // Load existing configuration
            NacGroupedData data = LoadNacGroupedData();

            // Mode is the byte at offset 3 and model is the 16-bit value after it. Sections loaded
            // from the database are kept as they were.
            int index = 3;
            if (data.CommonDgpOptions != null)
            {
                data.CommonDgpOptions.Mode = (NacMode)TcUtility.GetByte(packet, ref index);
                data.CommonDgpOptions.Model = TcUtility.GetUInt16(packet, ref index);
            }
            else
            {
                // If data empty
                data.CommonDgpOptions = new DgpData()
                {
                    Mode = (NacMode)TcUtility.GetByte(packet, ref index),
                    Model = TcUtility.GetUInt16(packet, ref index)
                };
            }
            // Get DGP model - to update Setting
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // DGP 16 is always looked up here, not the DGP named in the start UID, and deleted
                // records are ignored.
                string dgpUid = UidHelper.BuildDeviceUid(DeviceType.NACDGP, _controllerData.Id, 16);
                Entities.Device dgpUidEntity = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == dgpUid && item.IsDeleted == false);
                if (dgpUidEntity != null)
                {
                    // The model is narrowed to short for comparison and storage, and SaveChanges
                    // runs only when the value changed.
                    if (dgpUidEntity.Model != (short)data.CommonDgpOptions.Model)
                    {
                        dgpUidEntity.Model = (short)data.CommonDgpOptions.Model;
                        _dbContext.Devices.Update(dgpUidEntity);
                        _dbContext.SaveChanges();
                    }
                }
            }
            return JsonSerializer.Serialize(data);
        }
    }
}
