/*
 * Recalls a controller's own parameters and panel name and reports them as events. The controller
 * parameters always come from record 16, and each record that comes back is decoded into one
 * on-or-off event code per state, queued together as a single status change. A second request for
 * the default configuration gives the panel name, which is raised as a name-change event before
 * the final completed-recall event.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.Controller)]
internal class ControllerRecallStatus : BaseRecallStatus
{
    private string _controllerUid;

    public ControllerRecallStatus(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.RecallControllerParameters;
        // Three status bytes: one byte with the power bit, followed by a 16-bit word of state
        // flags.
        _statusLength = 3;
    }

    public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
    {
        await base.SetParameterAsync(msg);
        // Kept as the uid that every event this class raises is reported against.
        _controllerUid = _msg.StartUid;
    }

    /// <summary>
    /// Always asks only for record 16, whatever range the message named. It then reads the panel
    /// name and returns the error code stored by the sends.
    /// </summary>
    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        //Recall Controller Parameters Command
        var payload = new List<byte>();
        AddRecordNumber(payload, 16);
        AddRecordNumber(payload, 16);
        // The return value is ignored, and the later send overwrites the error code stored here.
        await RetrieveStatusDataAsync(payload);

        //Recall Controller Default Config.
        var request = new List<byte>();
        request.Add((byte)Header.RecallControllerDefaultConfiguration);
        request.Add(0);

        var response = await SendToController(request.ToArray());
        // Only a default-configuration reply, checked by its header at byte 5, is read for a name.
        if (response.GetByte(5) == (byte)Header.ControllerDefaultConfiguration)
        {
            string panelName = response.GetName(8, 12);
            var eventInfo = new EventCosInfo()
            {
                DeviceUid = _controllerUid,
                EventCode = EventCode.PanelCommsNameChanged,
                ControllerId = UidHelper.GetControllerId(_controllerUid),
                EventInfoData = new EventInfoData()
                {
                    OtherInfo = panelName
                }
            };
            await EventServiceClient.RaiseEventAsync(eventInfo, 90, 0);
        }

        // Raise Requested Recall Status event
        await RaiseRequestingEventAsync(EventCode.RequestedRecallStatus);
        // This is the error code from the default-configuration send, the last call to
        // SendToController.
        return _returnErrorCode;
    }

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        if (response.GetByte(0) == (byte)Header.ControllerParameters)
        {
            // Skips the header, length and record number bytes of the rebuilt packet.
            var offset = 3;
            int data = response.GetByte(ref offset);
            var eventCodes = new List<EventCode>();
            // Every decoded state adds exactly one code, on or off, so each record queues nine
            // codes.
            eventCodes.Add(data.IsBitSet(2) ? EventCode.PowerRestored : EventCode.PowerFailed);
            data = response.GetUInt16(ref offset);
            eventCodes.Add(data.IsBitSet(0) ? EventCode.StartupDelay : EventCode.RemoveStartupDelay);
            eventCodes.Add(data.IsBitSet(1) ? EventCode.TestModeOn : EventCode.TestModeOff);
            eventCodes.Add(data.IsBitSet(2) ? EventCode.PresetPhaseOn : EventCode.PresetPhaseOff);
            eventCodes.Add(data.IsBitSet(3) ? EventCode.UserPhaseOn : EventCode.UserPhaseOff);
            eventCodes.Add(data.IsBitSet(4) ? EventCode.ServicePhaseOn : EventCode.ServicePhaseOff);
            eventCodes.Add(data.IsBitSet(5) ? EventCode.RecessPhaseOn : EventCode.RecessPhaseOff);
            eventCodes.Add(data.IsBitSet(6) ? EventCode.OptionSwitchChanged : EventCode.OptionSwitchIdle);
            eventCodes.Add(data.IsBitSet(7) ? EventCode.Incorrect2RemovalImminent : EventCode.Continue2Secure);
            await EventServiceClient.AddMultiStatusChangedToQueue(_controllerUid, eventCodes, _commsConnection.WorkerId);
        }
    }
}
