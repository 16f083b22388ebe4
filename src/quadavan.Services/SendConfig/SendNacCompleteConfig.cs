/*
 * Sends a NAC download-complete command whose sub-header type is taken from the device number in
 * the message UID. ExecuteCommandAsync must store that type before calling
 * SendNacDownloadComplete, because the overridden GetNacRecordSize reads it to size the zero
 * field.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using Microsoft.Extensions.Logging;

namespace quadavan.Services.SendConfig;
[Config(DeviceType.NacComplete)]
class SendNacCompleteConfig : SendNacBaseConfig
{
    GalbevexProtocol.SubHeader _completeType;
    public SendNacCompleteConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    public override Task<ErrorCode> ExecuteCommandAsync()
    {
        _completeType = (GalbevexProtocol.SubHeader)(byte)_msg.DeviceUid.GetDeviceNumber();

        return SendNacDownloadComplete(_completeType);
    }

    protected override int GetNacRecordSize()
    {
        // Alarm level, alarm sequence and relay allocation records use 2 bytes, access level uses
        // 3, and everything else falls back to 1; for access level the packet is the sub-header,
        // three zeros, then 0x02.
        if(_completeType == GalbevexProtocol.SubHeader.AlarmLevelSubHeader
            || _completeType == GalbevexProtocol.SubHeader.AlarmSequenceSubHeader
            || _completeType == GalbevexProtocol.SubHeader.RelayAllocationSubHeader)
        {
            return 2;
        }
        else if(_completeType == GalbevexProtocol.SubHeader.AccessLevelSubHeader)
        {
            return 3;
        }

        return base.GetNacRecordSize();
    }
}
