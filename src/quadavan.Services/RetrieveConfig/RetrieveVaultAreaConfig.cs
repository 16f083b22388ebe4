/*
 * Decodes a vault reply into VaultAreaData from one 16-bit value, which yields either an area or
 * an area group.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Vault)]

    internal class RetrieveVaultAreaConfig : RetrieveCommonSingleConfig
    {
        public RetrieveVaultAreaConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.RetrieveVaultAreaConfig;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var idx = 2;

            var vault = new VaultAreaData();

            var vaultInfo = packet.GetUInt16(ref idx);

            // A non-zero low byte is taken as the area and the high byte is ignored; otherwise the
            // high byte is the area group. For example, 0x0305 gives Area 5, and 0x0300 gives
            // AreaGroup 3.
            if ((vaultInfo & 0xFF) > 0)
            {
                vault.Area = (byte)(vaultInfo & 0xFF);
            }
            else
            {
                vault.AreaGroup = (byte)(vaultInfo >> 8 & 0xFF);
            }

            return JsonSerializer.Serialize(vault);
        }
    }
}    
