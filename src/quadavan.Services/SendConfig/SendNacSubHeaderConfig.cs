using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// Base class for NAC configs that use a sub-header.
/// NAC packets use sub-header support: the sub-header byte follows the overall
/// length byte and comes before the data. The unit shell header addresses the
/// NAC through its parent DGP.
/// </summary>
internal class SendNacSubHeaderConfig : SendBaseConfig
{
    /// <summary>
    /// Derived configs overwrite this default in their constructors.
    /// </summary>
    protected TecomProtocol.SubHeader _subHeader = TecomProtocol.SubHeader.NacHardwareData;

    public SendNacSubHeaderConfig(ICommsConnection commsConnection) : base(commsConnection) { }

    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        // The delete payload always starts with 0. Device number 0 gives [0, 0], and device 5
        // gives [0, 3, 5].
        List<byte> payload = new List<byte> { 0 };
        int deviceNo = UidHelper.GetDeviceNumber(deviceUid);
        if (deviceNo == 0)
            payload.Add(0);
        else
        {
            payload.Add(3);
            payload.Add((byte)deviceNo);
        }
        // The delete is addressed through the parent DGP, like a send.
        int dgpNo = UidHelper.GetParentNumber(deviceUid);
        List<byte> msg = DoNacPacket(payload, dgpNo);
        return await SendPacketToController(msg);
    }

    /// <summary>
    /// Wraps a NAC data payload in the message envelope.
    /// The unit shell header is added unless the panel is a standalone model.
    /// </summary>
    protected virtual List<byte> DoNacPacket(List<byte> payload, int dgpNo)
    {
        // The length byte counts the payload plus the sub-header byte. A 6-byte payload gives 7.
        // Because it is a single byte, a payload of 255 bytes or more would wrap.
        List<byte> message = new List<byte>
        {
            (byte)TecomProtocol.Header.GET_HW_MSG_HEADER,
            (byte)(payload.Count + 1),   // +1 for per-type subheader byte
            (byte)_subHeader
        };
        message.AddRange(payload);

        // Standalone models get no unit shell header, so the DGP number is not used for them.
        bool isStandalone = _nodeType == PanelModel.SIMON_XT ||
                            _nodeType == PanelModel.SIMON_XTL;
        if (!isStandalone)
            TecomProtocol.AddUnitShellHeader(message, dgpNo);

        return message;
    }
}

/// <summary>
/// A name-only config; some speech types are only named on panels that support them.
/// </summary>
[Config(DeviceType.NacPreRecordedSpeech), Config(DeviceType.NacSpeechZones),
 Config(DeviceType.NacSpeechAnnunciators), Config(DeviceType.NacSpeechRequest)]
internal class SendNameOnlyConfig : SendBaseConfig
{
    public SendNameOnlyConfig(ICommsConnection commsConnection) : base(commsConnection) { }

    /// <summary>
    /// On any panel other than SIMON_XTL_PLUS, these speech types are not named and success is
    /// returned.
    /// </summary>
    protected override Task<ErrorCode> SendEntityNameAsync(string deviceUid, string name)
    {
        if ((UidHelper.GetDeviceType(deviceUid) == DeviceType.NacSpeechRequest ||
             UidHelper.GetDeviceType(deviceUid) == DeviceType.NacPreRecordedSpeech ||
             UidHelper.GetDeviceType(deviceUid) == DeviceType.NacSpeechAnnunciators) &&
            _nodeType != PanelModel.SIMON_XTL_PLUS)
            return Task.FromResult(ErrorCode.None);

        return base.SendEntityNameAsync(deviceUid, name);
    }

    /// <summary>
    /// Deletion uses the same panel rule as naming, so a name is only deleted where it could have
    /// been sent.
    /// </summary>
    protected override Task<ErrorCode> DeleteEntityNameAsync(string deviceUid)
    {
        if ((UidHelper.GetDeviceType(deviceUid) == DeviceType.NacSpeechRequest ||
             UidHelper.GetDeviceType(deviceUid) == DeviceType.NacPreRecordedSpeech ||
             UidHelper.GetDeviceType(deviceUid) == DeviceType.NacSpeechAnnunciators) &&
            _nodeType != PanelModel.SIMON_XTL_PLUS)
            return Task.FromResult(ErrorCode.None);

        return base.DeleteEntityNameAsync(deviceUid);
    }

    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        // A name-only config has no config packet, so deleting it only deletes the name.
        return await DeleteEntityNameAsync(_msg.DeviceUid);
    }
}
