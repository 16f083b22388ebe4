/*
 * Recalls lift-related status for a panel. It looks up every non-deleted lift, lift floor or
 * output device under the current controller whose address is in the requested range. It then runs
 * the inherited lift floor recall once for each device, setting that device's uid as the start
 * uid.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.Services.ServiceComms;

namespace quadavan.Services.RecallStatus;

/// <summary>
/// Class reuses RecallLiftFloorStatus functionalities to request panel lift status.
/// </summary>
[Config(DeviceType.Panel)]
class RecallPanelLiftStatus : RecallLiftFloorStatus
{
    public RecallPanelLiftStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        ErrorCode result = ErrorCode.None;

        var context = quadavanServiceDbContext.CreateDbContext();

        try
        {
            int startNo = UidHelper.GetParentNumber(_msg.StartUid);
            // With no end uid the range is one address; for example, start parent number 4 gives
            // addresses 4 to 4.
            int endNo = _msg.EndUid != null ? UidHelper.GetParentNumber(_msg.EndUid) : startNo;

            var uids = await context.Devices.Where(x => ((int)x.Type == (int)DeviceType.Lift
                || (int)x.Type == (int)DeviceType.LiftFloor || (int)x.Type == (int)DeviceType.Output) &&
                x.ParentId == _controllerData.Id && x.Address >= startNo && x.Address <= endNo
                && x.IsDeleted == false).Select(x => new { x.DeviceUid }).ToListAsync();

            foreach (var uid in uids)
            {
                await SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = uid.DeviceUid
                });

                // The header is set again before each base call, since it is shared state on this
                // instance.
                _header = TecomProtocol.Header.LiftFloorControlStatusRequest;
                result = await base.ExecuteCommandAsync();
            }
        }
        finally
        {
            context?.Dispose();
        }

        // Only the last device's result is returned; with no matching devices it stays None.
        return result;
    }
}
