/*
 * Parses DGP events whose parent DGP and sub-DGP sit at bytes 17 and 18 instead of 12 and 13, and
 * puts the reader number from byte 13 into OtherInfo. The constructor's DgpUser type is replaced
 * by SetDgpDeviceType during parsing. When both numbers are nonzero, the cached sub-DGP entry and
 * the event name take the sub-DGP label.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.DgpManualSignOn, EventCode.DgpManualSignOn)]
[Event(CosType.DgpManualSignOff, EventCode.DgpManualSignOff)]
[Event(CosType.DgpReportDownloaded, EventCode.DgpReportDownloaded)]
[Event(CosType.ReportDownloaded, EventCode.ReportDownloaded)]
[Event(CosType.ProfileDownloaded, EventCode.ProfileDownloaded)]
[Event(CosType.DgpInvalidAccess, EventCode.DgpInvalidAccess)]
[Event(CosType.DgpForcedAccess, EventCode.DgpForcedAccess)]
[Event(CosType.InvalidAccess, EventCode.InvalidAccess)]
[Event(CosType.ForcedAccess, EventCode.ForcedAccess)]
[Event(CosType.ManualSignOnEx, EventCode.DgpExtManualSignOn)]
[Event(CosType.ManualSignOffEx, EventCode.DgpExtManualSignOff)]
[Event(CosType.EnigmaUserEvent, EventCode.EnigmaUserEvent)]
[Event(CosType.NacTemperatureEvent, EventCode.DgpExtTemperatureEntered)]
[Event(CosType.NacTemperatureExitEvent, EventCode.DgpExtTemperatureExited)]
[Event(CosType.NacAdvancedStats, EventCode.DgpAdvancedStats)]
[Event(CosType.OptionIhEvent, EventCode.DgpOptionIhEvent)]
[Event(CosType.OptionIhExitEvent, EventCode.DgpOptionIhExitEvent)]
internal class DgpSpecialCos : DgpV8StyleCos
{
    public DgpSpecialCos(EventCode eventCode) : base(eventCode)
    {
        _deviceType = DeviceType.DgpUser;
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        _parentDgp = cosPacket.GetByte(17);
        var subDgpNo = cosPacket.GetByte(18);
        // A sub-DGP of 0 means the event belongs to the parent DGP itself.
        var dgpNo = subDgpNo == 0 ? _parentDgp : subDgpNo;

        SetDgpDeviceType(controllerId, subDgpNo);

        ParseCosInfo(controllerId, dgpNo, cosPacket);

        AddAreaInfo(controllerId, cosPacket);

        // Unlike DoSubDgpLabel, this relabels whenever both numbers are nonzero, whatever the
        // current device name is.
        if (subDgpNo > 0 && _parentDgp > 0)
        {
            var subDgpUid = GetDeviceUid(controllerId, dgpNo);
            var subDgpInfo = CachedManager.Instance.GetDeviceInfo(subDgpUid);
            subDgpInfo.Name = GetDgpSubDgpLabel(controllerId, _parentDgp, subDgpNo);
            _eventCosInfo.DeviceName = subDgpInfo.Name;
        }

        // Reader 2 gives "2"; reader 0 leaves OtherInfo empty.
        var readerNo = cosPacket.GetByte(13);
        _eventCosInfo.EventInfoData.OtherInfo = readerNo > 0 ? readerNo.ToString() : "";
        return _eventCosInfo;
    }
}
