/*
 * Recalls status for lift-related panels by finding the matching devices in the database and
 * running the inherited recall once for each one. The address range comes from the parent numbers
 * of the message's start and end UIDs. For each device, the base parameters are set to that one
 * UID and the header is switched to the panel recall before the base command runs.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// 电梯面板 (Lift panel) - Recall status polling service
    /// </summary>
    [Config(DeviceType.PanelLift)]
    class RecallPanelLiftStatus : RecallLiftFloorStatus
    {
        public RecallPanelLiftStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var error = ErrorCode.NoError;

            using var DbContext = quadavanServiceDbContext.CreateDbContext();

            int startNo = UidHelper.GetParentNumber(_msg.StartUid);
            // Without an end UID the range covers one address, so a start parent number of 3
            // matches only devices at address 3.
            int endNo = _msg.EndUid != null ? UidHelper.GetParentNumber(_msg.EndUid) : startNo;

            var panels = await DbContext.Devices
                .Where(x => 
                    ((int)x.Type == (int)DeviceType.LiftKeypad || 
                     (int)x.Type == (int)DeviceType.PanelLiftLayout ||
                     (int)x.Type == (int)DeviceType.PanelAccess) && 
                    x.ParentId == _controllerData.Id &&
                    x.Address >= startNo && x.Address <= endNo &&
                    x.IsDeleted == false)
                .Select(x => new { DeviceUid = x.DeviceUid })
                .ToListAsync();

            // If no device matches, the loop does not run and NoError is returned.
            foreach (var device in panels)
            {
                // Redirect to single address check
                await base.SetParameterAsync(new RetrieveDeviceMsg() { StartUid = device.DeviceUid });
                
                _header = TecomProtocol.Header.RECALL_PANEL;
                // error is replaced on each pass, so the returned value comes from the last
                // device.
                error = await base.ExecuteCommandAsync();
            }

            return error;
        }
    }
}
