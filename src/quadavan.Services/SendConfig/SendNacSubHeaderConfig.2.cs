/*
 * Shared base for NAC configs. DoNacPacket frames a payload behind the sub-header that subclasses
 * set and adds a unit shell header except on MercatorDS and PremierDS panels, and SendDeleteConfig
 * uses it to build delete requests.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

/// <summary>
/// eACS(129) TEC_CFG_SERVICE_NAC_SUB_HEADER_ID(170)
/// </summary>
class SendNacSubHeaderConfig : SendBaseConfig
{
    /// <summary>
    /// Stays Unknown until a subclass constructor assigns it, and is written as the third byte of
    /// each framed packet.
    /// </summary>
    protected GalbevexProtocol.SubHeader _subHeader = GalbevexProtocol.SubHeader.Unknown;

    public SendNacSubHeaderConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        List<byte> bytes = new List<byte>
        {
            0
        };

        int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
        // Device number 0 produces the bytes 0, 0; any other number produces 0, 3 and the number
        // itself.
        if (deviceNumber == 0)
        {
            bytes.Add(0);
        }
        else
        {
            bytes.Add(3);
            bytes.Add((byte)deviceNumber);
        }

        int parentNumber = UidHelper.GetParentNumber(deviceUid);
        List<byte> packet = DoNacPacket(bytes, parentNumber);

        return await SendPacketToController(packet);
    }

    protected virtual List<byte> DoNacPacket(List<byte> payload, int dgpNo)
    {
        var packet = new List<byte>
        {
            0xA3,
            (byte)(payload.Count + 1),  // payload length
            (byte)_subHeader,
        };
        packet.AddRange(payload);

        if (_nodeType != PanelModel.MercatorDS && _nodeType != PanelModel.PremierDS)
        {
            GalbevexProtocol.AddUnitShellHeader(packet, dgpNo);
        }

        return packet;
    }
}
