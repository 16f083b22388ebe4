/*
 * Decodes a vault area config packet into VaultAreaData and returns it as JSON. The header set in
 * the constructor selects which data the base class retrieves.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.VaultArea)]
    class RetrieveVaultAreaConfig : RetrieveCommonSingleConfig
    {
        public RetrieveVaultAreaConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.GetVaultAreaData;
        }

        protected override string DecodePacket(byte[] packet)
        {
            int index = 2;
            VaultAreaData vaultArea = new VaultAreaData();
            ushort area = TcUtility.GetUInt16(packet, ref index);
            // A nonzero low byte sets Area. Otherwise the high byte sets AreaGroup, so 0x0300
            // gives AreaGroup 3, and only one of the two fields is assigned.
            if ((area & 0x00FF) > 0)
                vaultArea.Area= (byte)(area & 0x00FF);
            else
                vaultArea.AreaGroup = (byte)((area & 0xFF00) >> 8); 
            return JsonSerializer.Serialize(vaultArea);
        }
    }
}
