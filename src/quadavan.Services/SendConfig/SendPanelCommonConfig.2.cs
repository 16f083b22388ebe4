/*
 * Sends or deletes a panel device's stored configuration, depending on the message's
 * ConfigCommand. ExecuteCommandAsync first stores the device type from the message UID in
 * _deviceType. The database lookup in QueryAndSendConfig then reads that field, so the lookup is
 * only correct after that assignment has run.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Services.SendConfig;

internal class SendPanelCommonConfig : SendBaseConfig
{
    protected DeviceType _deviceType;

    public SendPanelCommonConfig(ICommsConnection commsConnection) : base(commsConnection)
    { }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        ErrorCode erc = ErrorCode.ErrorNone;
        _deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);

        // A ConfigCommand of zero sends the stored config. Any other value deletes it and
        // returns the delete result.
        if (_msg.ConfigCommand == 0)
            erc = await QueryAndSendConfig();
        else
        {
            erc = await SendDeleteConfig(_msg.DeviceUid);
        }

        return erc;
    }

    protected override int GetRecordLength() => 0;

    private async Task<ErrorCode> QueryAndSendConfig()
    {
        UidHelper.GetDeviceType(_msg.DeviceUid);

        // Takes the first non-deleted device under the current controller whose joined config has
        // a SubType equal to _deviceType.
        var configJson = await _dbContext.Devices.Join(_dbContext.DeviceConfigs,
            dev => dev.Id, cfg => cfg.DeviceId, (dev, cfg) => new { dev, cfg })
            .Where(x => x.dev.ParentId == _controllerId
                        && x.cfg.SubType == (int?)_deviceType
                        && !x.dev.IsDeleted)
            .Select(x => new { x.dev.Name, x.cfg.ConfigData })
            .FirstOrDefaultAsync();

        // A missing row, null data or an empty string all skip sending and still report ErrorNone.
        if (configJson is { ConfigData.Length: > 0 })
            return await ProcessConfigDataAsync(configJson.ConfigData);

        return ErrorCode.ErrorNone;
    }
}
