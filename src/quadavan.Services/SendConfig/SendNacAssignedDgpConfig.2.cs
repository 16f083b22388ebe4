/*
 * Turns assigned-DGP JSON into one or two outgoing packets. The first packet always carries the
 * assigned DGP record, wrapped by DoNacPacket. A second sub-DGP options packet is added only when
 * bit 0 of Options is set and the model is an 8IO mk1 or mk2. That second packet is framed by
 * hand: its own sub-header and length, then a nested shell header with marker, length and address
 * layers for the controller, the DGP and an inner 0x7C layer.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.NacAssignedDgp)]
    internal class SendNacAssignedDgpConfig : SendNacSubHeaderConfig
    {
        public SendNacAssignedDgpConfig(ICommsConnection commsConnection)
           : base(commsConnection)
        {
            _subHeader = SubHeader.PACKET_ID_ASSIGNED_DGP_DATA;
        }
        #region Protected Methods
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var data = JsonSerializer.Deserialize<NacAssignedDgpData>(configData);
            IList<byte[]> dataList = new List<byte[]>();
            dataList.Add(PackAssignedDgpData(data));
            var subDgpPayload = PackSubDgpOptionsData(data);
            // An empty array means no sub-DGP options apply, so the list then holds only the
            // assigned DGP packet.
            if (subDgpPayload != null && subDgpPayload.Length > 0)
            {
                dataList.Add(subDgpPayload);
            }
            return Task.FromResult(dataList);
        }
        #endregion

        #region Private Methods
        private byte[] PackAssignedDgpData(NacAssignedDgpData assignedDgpPacket)
        {
            var payload = new List<byte>();

            var deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            payload.Add((byte)deviceNo);
            payload.Add(assignedDgpPacket.Device);
            payload.AddUInt16(assignedDgpPacket.DeviceModel);
            payload.Add(assignedDgpPacket.Options);
            payload.AddString(GetDeviceName(), 30);
            var dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
            var assignedDgpData = DoNacPacket(payload, dgpNo);
            return assignedDgpData.ToArray();
        }
        private byte[] PackSubDgpOptionsData(NacAssignedDgpData assignedDgpData)
        {
            var dgpOptionsData = new List<byte>();
            // Bit 0 of Options marks sub-DGP option support; for example Options 0x05 passes the
            // test while 0x04 does not, and the result is an empty array.
            byte supportSubDgpOptions = 0x01;
            if ((assignedDgpData.Options & supportSubDgpOptions) > 0)
            {
                var dgpModel = (DgpModel)assignedDgpData.DeviceModel;
                if (dgpModel == DgpModel.Dgp_8IOmk1 || dgpModel == DgpModel.Dgp_8IOmk2)
                {
                    dgpOptionsData = PackSubDgpOptions(assignedDgpData);
                }
            }
            return dgpOptionsData.ToArray();
        }
        private List<byte> PackSubDgpOptions(NacAssignedDgpData assignedDgpData)
        {
            // A missing DgpOptions block falls back to a default instance, so the four option
            // bytes are still sent.
            var dgpOptions = assignedDgpData.DgpOptions ?? new DgpOptionsData();
            var subDgpOptionsList = new List<byte>
            {
                (byte)dgpOptions.EolResistor,
                (byte)dgpOptions.InputResetTimer,
                (byte)dgpOptions.SirenMode,
                (byte)dgpOptions.InputExpTypes
            };
            // Sub-header, then a length byte that counts only the option bytes (4 here), not the
            // sub-header or the length byte itself.
            var subDgpOptionsPacket = new List<byte>
            {
                (byte)SubHeader.PACKET_ID_SUB_DGP_OPTIONS_DATA,
                (byte)subDgpOptionsList.Count
            };
            subDgpOptionsPacket.AddRange(subDgpOptionsList);
            // The device number becomes the DGP address in the nested header, while
            // AddNestedUnitShellHeader takes the controller address from the parent number.
            var dgpNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            AddNestedUnitShellHeader(subDgpOptionsPacket, dgpNo);
            return subDgpOptionsPacket;
        }
        /// <summary>
        /// Prepends nine bytes as three marker, length and address triples. Each length counts its
        /// address byte plus everything nested after it: a 6-byte body (sub-header, count and 4
        /// options) gives lengths 13, 10 and 7. Addresses are the number minus one plus 128, so
        /// controller 1 becomes 0x80.
        /// </summary>
        private void AddNestedUnitShellHeader(List<byte> packet, int dgpNo)
        {
            // The size is read before any insert so that every length reflects only the original
            // body; the inserts must run at indexes 0 to 8 in this order.
            var size = packet.Count;
            var controllerNo = UidHelper.GetParentNumber(_msg.DeviceUid);
            packet.Insert(0, (byte)0x7E);
            packet.Insert(1, (byte)(size + 7));
            packet.Insert(2, (byte)((controllerNo - 1) + 128));
            packet.Insert(3, (byte)0x7E);
            packet.Insert(4, (byte)(size + 4));
            packet.Insert(5, (byte)((dgpNo - 1) + 128));
            packet.Insert(6, (byte)0x7C);
            packet.Insert(7, (byte)(size + 1));
            packet.Insert(8, (byte)0);
        }
        #endregion
    }
}
