/*
 * Decodes a controller-options reply for a Dgp2Dcm device into a fixed sequence of fields. It then
 * merges in the common DGP options stored as JSON on a device of the same type under this
 * controller, and returns the combined result as JSON. Before the base class writes its own
 * header, the outgoing header gets a leading byte derived from the device number. Decoding also
 * sets _model from the stored common options, so the result depends on the database state at the
 * moment of decoding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Dgp2Dcm)]

    internal class RetrieveV8ControllerOptionsConfig : RetrieveDgpOptionsConfig
    {
        public RetrieveV8ControllerOptionsConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.RetrieveV8ControllerOptionsConfig;
        }

        /// <summary>
        /// Every reply is treated as config sub-type 0; the packet contents are not inspected.
        /// </summary>
        protected override int GetConfigSubType(byte[] d)
        {
            return 0;
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            var deviceNumber = UidHelper.GetDeviceNumber(_msg.StartUid);

            // The device number is made zero-based and offset by 0x80, so device 3 becomes 0x82;
            // it is added before calling the base so it precedes the base header bytes.
            packet.Add((byte)(deviceNumber - 1 + 0x80));

            base.AddUnitShellHeader(packet);
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decoding skips the first two bytes. Each Get call advances idx by the width it
            // reads, so the initializer order must match the packet layout exactly; moving or
            // removing one read shifts every later field.
            var idx = 2;
            var configData = new V8ControllerOptionsData
            {
                RelayController = packet.GetByte(ref idx),
                SiteCodeA = packet.GetBCDPin(ref idx),
                CardOffsetA = packet.GetInt16(ref idx),
                SiteCodeB = packet.GetBCDPin(ref idx),
                CardOffsetB = packet.GetInt16(ref idx),
                PolledRas = packet.GetInt16(ref idx),
                PolledDgp = packet.GetInt16(ref idx),
                Flags = packet.GetByte(ref idx),
                AlarmPrefixDigits = packet.GetByte(ref idx),
                CardToPinTime = packet.GetByte(ref idx),
                DualCustodyTime = packet.GetByte(ref idx),
                ModeTime = packet.GetByte(ref idx),
                LockReleaseTime = packet.GetByte(ref idx),
                TamperRelay = packet.GetByte(ref idx),
                MainsFailRelay = packet.GetByte(ref idx),
                LowBatteryRelay = packet.GetByte(ref idx),
                HLL_Level = packet.GetByte(ref idx),
                LcdRas = packet.GetInt16(ref idx),
                EgressRas = packet.GetInt16(ref idx),
                RegionLimit = packet.GetInt16(ref idx),
                ToggleRas = packet.GetInt16(ref idx),
                ForcedDoorDebounceTime = packet.GetByte(ref idx),
                StartingArea = packet.GetByte(ref idx),
                ControllerType = packet.GetByte(ref idx),
                EOLResitor = packet.GetByte(ref idx),

            };

            var grouped = new V8ControllerOptionsGroupedData
            {
                V8ControllerOptions = configData
            };

            // The device type comes from the request's start UID, so the lookup below matches
            // devices of that same type.
            var deviceType = UidHelper.GetDeviceType(_msg.StartUid);

            // This takes the first non-deleted child of this controller that has a config row;
            // with no ordering, which row wins among several is not fixed.
            var dgp = (from dev in _dbContext.Devices
                join cfg in _dbContext.DeviceConfigs
                    on dev.Id equals cfg.DeviceId
                where dev.ParentId == _controllerData.Id
                      && (int)dev.Type == (int)deviceType
                      && dev.IsDeleted == false
                select new { cfg.ConfigData }).FirstOrDefault();

            // With no matching device or an empty config, CommonDgpOptions stays unset and _model
            // keeps its previous value.
            if (dgp != null && !string.IsNullOrEmpty(dgp.ConfigData))
            {
                var data = JsonSerializer.Deserialize<DgpCommonData>(dgp.ConfigData);
                if (data != null)
                {
                    grouped.CommonDgpOptions = data.CommonDgpOptions;
                    _model = (short)data.CommonDgpOptions.Model;
                }
            }

            return JsonSerializer.Serialize(grouped);
        }
    }
}
