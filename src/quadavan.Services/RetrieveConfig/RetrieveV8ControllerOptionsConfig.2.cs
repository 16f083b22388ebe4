/*
 * Requests controller-option settings from a controller over the comms connection, decodes the
 * reply into a V8ControllerOptionsData record and returns it as JSON. The constructor sets the
 * request header. The unit shell header gets an extra device-number byte ahead of what the base
 * class writes. After decoding, the result is grouped with common DGP options read from the stored
 * config of a sibling device of the same type, and that lookup also sets the inherited _model
 * field.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.V16ControllerOptions)]
    class RetrieveV8ControllerOptionsConfig : RetrieveDgpOptionsConfig
    {
        public RetrieveV8ControllerOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.V8ControllerOptionsRequest;
        }
        /// <summary>
        /// Every reply is treated as sub-type 0, whatever its bytes contain.
        /// </summary>
        protected override int GetConfigSubType(byte[] d)
        {
            return 0;
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.StartUid);
            // Device numbers are one-based, so device 1 gives 0x80 and device 3 gives 0x82; this
            // byte comes before whatever the base header adds.
            packet.Add((byte)(deviceNumber - 1 + 0x80));
            base.AddUnitShellHeader(packet);
        }

        protected override string DecodePacket(byte[] packet)
        {
            var controllerOptionsData = new V8ControllerOptionsData();
            // Decoding starts at offset 2, and each read advances i through the ref argument, so
            // the order of reads below must match the reply layout exactly; a moved or dropped
            // read shifts every later field.
            int i = 2;
            controllerOptionsData.RelayController = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.SiteCodeA = TcUtility.GetBCDPin(packet, ref i);
            controllerOptionsData.CardOffsetA = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.SiteCodeB = TcUtility.GetBCDPin(packet, ref i);
            controllerOptionsData.CardOffsetB = TcUtility.GetInt16(packet, ref i);

            controllerOptionsData.PolledRas = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.PolledDgp = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.Flags = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.AlarmPrefixDigits = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.CardToPinTime = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.DualCustodyTime = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.ModeTime = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.LockReleaseTime = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.TamperRelay = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.MainsFailRelay = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.LowBatteryRelay = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.HLL_Level = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.LcdRas = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.EgressRas = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.RegionLimit = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.ToggleRas = TcUtility.GetInt16(packet, ref i);
            controllerOptionsData.ForcedDoorDebounceTime = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.StartingArea = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.ControllerType = TcUtility.GetByte(packet, ref i, 0);
            controllerOptionsData.EOLResitor = TcUtility.GetByte(packet, ref i, 0);

            // Wrapping the decoded options lets the common DGP options sit alongside them in one
            // JSON object.
            var groupedData = new V8ControllerOptionsGroupedData();
            groupedData.V8ControllerOptions = controllerOptionsData;

            var deviceType = UidHelper.GetDeviceType(_msg.StartUid);

            // Finds the first non-deleted device under this controller that has the same device
            // type as the requested UID and has a config row; with no match, config is null.
            var config = (from dev in this._dbContext.Devices
                          join cfg in this._dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                          where dev.ParentId == this._controllerData.Id
                          && dev.Type == (short)deviceType && !dev.IsDeleted
                          select new
                          {
                              ConfigData = cfg.ConfigData
                          }).FirstOrDefault();
            // With no stored config, or empty config data, CommonDgpOptions keeps its default and
            // _model is left unchanged.
            if (config != null && !string.IsNullOrEmpty(config.ConfigData))
            {
                var commonData = JsonSerializer.Deserialize<DgpCommonData>(config.ConfigData);
                if (commonData != null)
                {
                    groupedData.CommonDgpOptions = commonData.CommonDgpOptions;
                    _model = (short)commonData.CommonDgpOptions.Model;
                }
            }

            return JsonSerializer.Serialize(groupedData);
        }
    }
}
