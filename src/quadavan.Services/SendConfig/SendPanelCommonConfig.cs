/*
 * Handles panel configuration commands that share one flow. Query looks up the first non-deleted
 * device under the current controller whose config subtype matches the device type taken from the
 * message UID, and passes its stored JSON to ProcessConfigDataAsync. Every other command goes to
 * SendDeleteConfig. ExecuteCommandAsync must set _deviceType before the query reads it.
 */
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    internal partial class SendPanelCommonConfig : SendBaseConfig
    {
        /// <summary>
        /// This is assigned from the message UID on each ExecuteCommandAsync call and read by the
        /// database query, so it is only valid after that assignment.
        /// </summary>
        protected DeviceType _deviceType;

        public SendPanelCommonConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Query reads the stored settings and sends them. Any other command sends a delete and
        /// returns its result.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Success;

            _deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
            if (_msg.ConfigCommand == ConfigCommand.Query)
            {
                erc = await QueryAndSendConfig();
            }
            else
            {
                erc = await SendDeleteConfig(_msg.DeviceUid);
            }
            return erc;
        }

        protected override int GetRecordLength()
        {
            return 0;
        }

        private async Task<ErrorCode> QueryAndSendConfig()
        {
            // Only the first matching row is used, even if several devices under the controller
            // match the subtype.
            var thisQuery = await (from dev in _dbContext.Devices
                                   join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                                   where dev.ParentId == _controllerId && cfg.SubType == (int)_deviceType && !dev.IsDeleted
                                   select new { dev.Name, cfg.ConfigData}).FirstOrDefaultAsync();

            // If there is no matching row or its config is empty, nothing is sent and Success is
            // still returned.
            if (thisQuery != null && !string.IsNullOrEmpty(thisQuery.ConfigData))
            {
                return await ProcessConfigDataAsync(thisQuery.ConfigData);
            }
            return ErrorCode.Success;
        }
    }
}
