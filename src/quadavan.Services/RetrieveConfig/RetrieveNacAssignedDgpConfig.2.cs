/*
 * Reads a DGP's assigned alarm options from the panel, then sends a nested options request for
 * each enabled Flexi DGP stored under the same controller and parent. ExecuteCommandAsync runs the
 * base retrieval first. Only when that returns NONE does RetriveSubDgpOptions query the database
 * and send the follow-ups. Before each follow-up it sets _nestedUnitShell and _subDgpNo, which
 * change how GetCurrentRecord, AddUnitShellHeader and the options decoder behave. DecodePacket
 * tells the two reply kinds apart by byte 0.
 */
using System.Linq.Expressions;
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacAssignedDgpConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// Set true by RetriveSubDgpOptions before each follow-up request; while true, the record
        /// number and shell header take the nested form.
        /// </summary>
        bool _nestedUnitShell      = false;
            
        /// <summary>
        /// Address of the sub-DGP being requested, -1 until the first follow-up; it feeds the
        /// record number and the UID used to find the stored config.
        /// </summary>
        int _subDgpNo = -1;
        public RetrieveNacAssignedDgpConfig(ICommsConnection commsConnection)
            : base(commsConnection, true)
        {
            _header = Header.DATA_OR_CARD;

            _subHeader = SubHeader.READ_DGP_ALM_OPT;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            string dgpName = TcUtility.GetName(packet, 8, 30);

            return dgpName;
        }
        protected override string DecodePacket(byte[] packet)
        {
            string jsonString = string.Empty;

            // Any other first byte, or a DATA_OR_CARD reply with another sub-header at byte 2,
            // leaves the result as an empty string.
            byte byte0 = TcUtility.GetByte(packet, 0);
            if (byte0 == (byte)Header.DATA_OR_CARD)
            {
                var subHeader = TcUtility.GetByte(packet, 2);
                if (subHeader == (byte)SubHeader.READ_DGP_ALM_OPT)
                {
                    jsonString = DecodeAssignedDgpPacket(packet);
                }
            }
            else if (byte0 == (byte)Header.SUB_DEVICE_OPTIONS)
            {
                jsonString = DecodeSubDgpOptionsDgpPacket(packet);
            }

            return jsonString;
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            if (_nestedUnitShell)
            {
                return _subDgpNo;
            }

            return base.GetCurrentRecord(packet);
        }
        protected string DecodeAssignedDgpPacket(byte[] packet)
        {
            int index = 4;

            NacAssignedDgpData assignedDgpData = new NacAssignedDgpData
            {
                Device           = TcUtility.GetByte(packet, ref index),
                DeviceModel      = TcUtility.GetUInt16(packet, ref index),
                Options          = TcUtility.GetByte(packet, ref index),
            };

            // Bit 0 of Options is the enabled flag, e.g. 0x03 gives true and 0x02 gives false;
            // RetriveSubDgpOptions applies the same test to stored configs.
            bool isEnabled = (assignedDgpData.Options & 1) > 0;

            _deviceEnabled = isEnabled;

            return JsonSerializer.Serialize(assignedDgpData);
        }
        protected string DecodeSubDgpOptionsDgpPacket(byte[] packet)
        {
            DgpOptionsData dgpOptions = new DgpOptionsData();

            int index = 2;

            dgpOptions.EolResistor = (short)(TcUtility.GetByte(packet, ref index));
            dgpOptions.InputResetTimer = (short)(TcUtility.GetByte(packet, ref index));
            dgpOptions.SirenMode = (short)(TcUtility.GetByte(packet, ref index));
            dgpOptions.InputExpTypes = (short)(TcUtility.GetByte(packet, ref index));

            // The UID is rebuilt from StartUid plus _subDgpNo so the options are merged into that
            // sub-DGP's stored config.
            int controllerId = UidHelper.GetControllerId(_msg.StartUid);
            int parentNo = UidHelper.GetParentNumber(_msg.StartUid);
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.DGP, controllerId, parentNo, _subDgpNo);

            var configData = _dbContext.Devices
                .Join(_dbContext.DeviceConfigs,
                      dev => dev.Id,
                      cfg => cfg.DeviceId,
                      (dev, cfg) => new { dev, cfg })
                .Where(x =>
                    x.dev.DeviceUid == deviceUid &&
                    x.dev.IsDeleted == false
                )
                .Select(x => new { x.cfg.ConfigData })
                .FirstOrDefault();

            // With no stored, non-empty config the method returns null; a config that deserialises
            // to null is serialised as the JSON literal null.
            if (configData != null && !string.IsNullOrEmpty(configData.ConfigData))
            {
                var config = JsonSerializer.Deserialize<NacAssignedDgpData>(configData.ConfigData);
                if (config != null)
                {
                    config.DgpOptions = dgpOptions;
                }

                return JsonSerializer.Serialize(config);
            }


            return null;
        }
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Any exception from the sub-DGP pass is reported as INTERNAL_ERROR rather than
            // propagated.
            ErrorCode code = await base.ExecuteCommandAsync();

            if (code == ErrorCode.NONE)
            {
                try { code = await RetriveSubDgpOptions(); }
                catch (Exception)
                {
                    code = ErrorCode.INTERNAL_ERROR;
                }
            }
            return code;
        }
    
    
        protected override bool IsValidResponse(IList<byte> payload, IList<byte> response)
        {
            var sh = payload.ElementAt(0);
            // Requests starting with the class header use the base check; for any other request
            // only the first byte of the response must match.
            if (payload.ElementAt(0) == (int)_header)
            {
                return base.IsValidResponse(payload, response);
            }
            else
            {
                return sh == response.ElementAt(0);
            }
        }
        async Task<ErrorCode> RetriveSubDgpOptions()
        {
            ErrorCode code = ErrorCode.NONE;

            int controllerId = UidHelper.GetControllerId(_msg.StartUid);
            int parentNo = UidHelper.GetParentNumber(_msg.StartUid);


            // Candidates are non-deleted DGPs with ParentId equal to the controller id and a UID
            // prefix built from type, controller and parent, e.g. controllerId 2 and parentNo 5
            // give "<type>.2.5.".
            var dgpDevices = _dbContext.Devices
                .Join(_dbContext.DeviceConfigs,
                      dev => dev.Id,
                      cfg => cfg.DeviceId,
                      (dev, cfg) => new { dev, cfg })
                .Where(x =>
                    (DeviceType)x.dev.Type == DeviceType.DGP &&
                    x.dev.ParentId == controllerId &&
                    x.dev.DeviceUid.StartsWith(
                        $"{(byte)DeviceType.DGP}.{controllerId}.{parentNo}.") &&
                        x.dev.IsDeleted == false
                )
                .Select(x => new { x.dev, x.cfg.ConfigData })
                .ToList();

            foreach (var d in dgpDevices)
            {
                if (string.IsNullOrEmpty(d.ConfigData))
                    continue;

                var cfg = JsonSerializer.Deserialize<NacAssignedDgpData>(d.ConfigData);
                // Only enabled Flexi2I2O or Flexi8I16O devices get a request; the rest are
                // skipped.
                if (cfg == null || (cfg.Options & 1) <= 0)
                    continue;

                if (cfg.DeviceModel != (int)DgpModel.Flexi2I2O &&
                    cfg.DeviceModel != (int)DgpModel.Flexi8I16O)
                    continue;
                
                List<byte> cmd = new List<byte> { (byte)Header.SUB_DEVICE_OPTIONS };

                if (!d.dev.Address.HasValue)
                {
                    // A missing address ends the whole pass at once, leaving later devices
                    // unrequested.
                    return ErrorCode.INVALID_ADDRESS;
                }

                // Addresses are sent as address - 1 + 128, e.g. address 3 becomes 130 (0x82); the
                // parent number in the shell header uses the same scheme.
                cmd.Add((byte)(d.dev.Address.Value - 1 + 128));

                // Both fields are set before RetrieveConfigDataAsync so the overrides pick up this
                // sub-DGP. The call's result is not checked, so the method returns NONE unless an
                // address is missing.
                _nestedUnitShell = true;
                _subDgpNo = d.dev.Address.Value;
                await RetrieveConfigDataAsync(cmd);
                
            }
            
            return code;
        }
        protected override void AddUnitShellHeader(List<byte> packet)
        {
            if (_nestedUnitShell)
            {
                // The length and byte 3 are captured before inserting, since each insert shifts
                // the existing bytes.
                int payloadLen = packet.Count;

                int parentNo = UidHelper.GetParentNumber(_msg.StartUid);
                byte myDgpNo = packet[3];

                // Nine bytes are prepended as three tag-length-number triples, and each length
                // counts the bytes after itself. For example, payloadLen 4 gives 11 (1 + 6 + 4),
                // then 8 (1 + 3 + 4), then 5 (1 + 4).
                packet.Insert(0, (byte)Header.CONFIG_TABLE);
                packet.Insert(1, (byte)(payloadLen + 7));
                packet.Insert(2, (byte)(parentNo - 1 + 128));

                packet.Insert(3, (byte)Header.CONFIG_TABLE);
                packet.Insert(4, (byte)(payloadLen + 4));
                packet.Insert(5, (byte)myDgpNo);

                // Main panel searches for DGP config table (0x7C), because we moved one level the
                // Required config table has now moved one level (7 bytes) forward
                packet.Insert(6, (byte)Header.READ_OP_CFG);
                packet.Insert(7, (byte)(payloadLen + 1));
                packet.Insert(8, (byte)0x00);
            }
            else
                base.AddUnitShellHeader(packet);
        }
    }
}
