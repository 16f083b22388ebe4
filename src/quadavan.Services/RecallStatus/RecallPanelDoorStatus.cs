/*
 * Reports status for every non-deleted Door, ReaderLift and IntelligentReaderLift device under the
 * current controller whose address lies between the StartUid and EndUid device numbers. The
 * matching UIDs are read from the database and then polled one at a time through the inherited
 * door logic. Each device is polled as a single record and raises its own DoorStatusRequest event.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// Reads the current status of every existing door attached to a panel 
    /// by iterating over range from StartUid to EndUid.
    /// </summary>
    [Config(DeviceType.Panel)]
    class RecallPanelDoorStatus : RecallDoorStatus
    {
        public RecallPanelDoorStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Executes the command asynchronously.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Stays Success when no device matches; otherwise it holds the result of the last
            // device polled.
            var returnErrorCode = ErrorCode.Success;

            using (var dbContext = quadavanServiceDbContext.CreateDbContext())
            {
                var startNo = UidHelper.GetDeviceNumber(_msg.StartUid);
                var endNo = _msg.EndUid != null ?
                    UidHelper.GetDeviceNumber(_msg.EndUid) :
                    startNo;

                var devices = await dbContext.Devices
                    .Where(x =>
                        (x.Type == DeviceType.IntelligentReaderLift ||
                        x.Type == DeviceType.ReaderLift ||
                        x.Type == DeviceType.Door) &&
                        x.ParentId == _controllerData.Id &&
                        x.Address >= startNo &&
                        x.Address <= endNo &&
                        !x.IsDeleted
                    ).Select(x => new { x.DeviceUid })
                    .ToListAsync();

                foreach (var d in devices)
                {
                    // The message carries no EndUid, so the base loop covers only this device, and
                    // SetParameterAsync resets type, start record and DGP for it.
                    await base.SetParameterAsync(new RetrieveDeviceMsg
                    {
                        StartUid = d.DeviceUid
                    });

                    returnErrorCode = await base.ExecuteCommandAsync();
                }
            }

            return returnErrorCode;
        }
    }
}
