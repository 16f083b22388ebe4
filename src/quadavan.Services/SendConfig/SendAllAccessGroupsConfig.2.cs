using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// Resends every access-related group type by clearing each type on the panel before sending it
/// again.
/// </summary>
[Config(DeviceType.AccessGroupAll)]     // [MimDeviceType: 0x90]
internal class SendAllAccessGroupsConfig : SendBaseConfig
{
    public SendAllAccessGroupsConfig(ICommsConnection commsConnection) : base(commsConnection)
    { }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var lstSupported = new List<DeviceType>()
        {
            DeviceType.ModeS,
            DeviceType.AlarmGroup,
            DeviceType.UserExtended,
            DeviceType.AccessGroupMap310,
        };

        foreach (var aDeviceType in lstSupported)
        {
            // The DeleteAll runs before the resend, so groups removed from the database don't
            // linger on the panel.
            await SendConfigAsync(UidHelper.BuildDeviceUid(aDeviceType, this._controllerId), ConfigCommand.DeleteAll);
            await SendConfigAsync(aDeviceType);

            if (TcUtility.IsNACModel(this._nodeType))
            {
                //[MXP ACCESS GROUP EXTENSION]
                //Check for Mode T (FA6) or Mode U (FA7)
                //  - This is the mode type supported by the MXP panel/door
                if (aDeviceType == DeviceType.UserExtended || aDeviceType == DeviceType.AccessGroupMap310)
                {
                    // UserExtended pairs with Mode T and AccessGroupMap310 with Mode U. The
                    // sub-header value becomes part of the extension device UID.
                    SubHeader subHeader = aDeviceType == DeviceType.UserExtended ? SubHeader.ModeT : SubHeader.ModeU;

                    string deviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupExtension, _controllerId, ((int)subHeader));
                    await SendConfigAsync(deviceUid, ConfigCommand.Query);   // we need also MXP Access Group Extended for Mode T and Mode U configs.
                }
            }
        }
        return ErrorCode.Ok;
    }

    /// <summary>
    /// Types the node can't take and the reserved alarm groups 1–3 are skipped by returning an
    /// empty string. This filter also applies to the DeleteAll and extension sends above.
    /// </summary>
    protected override Task<string> SendConfigAsync(string deviceUid, ConfigCommand configCommand = ConfigCommand.Query, int options = 0)
    {
        int devNo = UidHelper.GetDeviceNumber(deviceUid);
        DeviceType deviceType = UidHelper.GetDeviceType(deviceUid);
        if (!TcUtility.IsSupportedConfig(this._nodeType, deviceType))
            return Task.FromResult(string.Empty);

        //[ACCESS GROUPS - ATT and EX]
        //  Access group 1, 2 ,3 ( 0x90 / 105 ) is reserved for ATT/Ex doors (0x69)
        //  hence no need to send these 3 access groups to mainpanel.
        if (UidHelper.GetDeviceType(deviceUid) == DeviceType.AlarmGroup
            && (devNo >= 1 && devNo <= 3))
        {
            return Task.FromResult(string.Empty);
        }
        
        return base.SendConfigAsync(deviceUid, configCommand, options);
    }
}
