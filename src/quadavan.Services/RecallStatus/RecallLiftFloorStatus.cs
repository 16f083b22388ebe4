using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// Handles plain lifts and both relay board types. The door status recall inherited from the
    /// base class runs first, unless skipped.
    /// </summary>
    [Config(DeviceType.Lift)]
    [Config(DeviceType.LiftRelayBoard)]
    [Config(DeviceType.LiftDoorRelayBoard)]
    internal class RecallLiftFloorStatus : RecallDoorStatus
    {
        /// <summary>
        /// When true, only the lift floor unit status request is sent and the base door status
        /// recall is bypassed.
        /// </summary>
        protected bool _skipDoorStatusRequest;

        public RecallLiftFloorStatus(ICommsConnection commsConnection) : base(commsConnection) { }

        protected override bool IsValidRecordType(int recordNo)
        {
            // The record number is ignored; every record is valid for the three lift device types.
            return _doorLiftType == DeviceType.Lift || _doorLiftType == DeviceType.LiftRelayBoard || _doorLiftType == DeviceType.LiftDoorRelayBoard;
        }

        /// <summary>
        /// The returned error code comes only from the door status recall. It stays NoError when
        /// that recall is skipped.
        /// </summary>
        public override async System.Threading.Tasks.Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.NoError;

            //Stop base class raising event complete after last batch of door status is retrieved.
            _skipRaisingCompleteEvent = true;

            if (_skipDoorStatusRequest == false)
            {
                erc = await base.ExecuteCommandAsync();
            }

            //Send Request Lift Floor Unit Status
            _header = GalbevexProtocol.Header.UnitStatusRequest;
            // The header must be set before this call because ParseResponsePacket picks the status
            // length from it.
            await RunCommand();

            //Raise Completed status event for all units for this wrapper instance.
            await RaiseRequestingEventAsync(EventCode.StatusRequestComplete);
            return erc;
        }

        protected override List<byte[]> ParseResponsePacket(byte[] response)
        {
            if (_header == GalbevexProtocol.Header.UnitStatusRequest) //Response to Lift floor status request
            {
                // Relay boards report one byte per relay, 10 in all. Other types report 64 floor
                // bytes.
                _statusLength = (_doorLiftType == DeviceType.LiftRelayBoard) ? 10 : 64;

                //If this is response to request for HLIO virtual device, subtract 1 because the last byte is the source address of the request.
                if (_doorLiftType == DeviceType.Lift
                    && response.Length >= 7
                    && ((response[1] & 0x0f) == 0)
                    && response.GetByte(5, 0) == (int)GalbevexProtocol.Header.UnitStatusChangeAlarm)
                {
                    // The length byte includes the trailing source address, so a length byte of 17
                    // gives 16 floor states.
                    _statusLength = response.GetByte(6, 0) - 1;
                }
            }

            return base.ParseResponsePacket(response);
        }

        protected override async System.Threading.Tasks.Task ProcessRecallResponse(byte[] response)
        {
            //Unit status request
            if (response.GetByte(0, 0) == (int)GalbevexProtocol.Header.UnitStatusChangeAlarm)
            {
                // The record number being recalled serves as the lift number.
                await UpdateStatusAsync(response, _currentRecordNo, _doorLiftType);
                return;
            }

            await base.ProcessRecallResponse(response);
        }

        protected async System.Threading.Tasks.Task UpdateStatusAsync(byte[] response, int liftNo, DeviceType deviceType)
        {
            var liftUid = UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, liftNo); //Configured lift id
            // Floor state bytes start at index 3, one byte per floor.
            var offset = 3;
            List<int> configuredFloors = new List<int>();
            
            //Get configured floor list first
            using (var dbContext = quadavanServiceDbContext.CreateDbContext())
            {
                //Lifts that use last byte of request packet for port control
                if (deviceType == DeviceType.Lift)
                {
                    // AsEnumerable pulls the rows into memory so GetDeviceNumber runs on the
                    // client rather than in SQL.
                    configuredFloors = dbContext.Devices
                        .Where(x => (x.Type == DeviceType.VirtualLiftFloor || x.Type == DeviceType.VirtualLiftFloorRelay)
                            && x.ParentId == _controllerData.Id
                            && x.IsDeleted == false)
                        .Select(x => new { x.DeviceUid })
                        .AsEnumerable()
                        .Select(x => UidHelper.GetDeviceNumber(x.DeviceUid))
                        .ToList();
                }
                //Lift Floor Relays use device config to determine port but all 10 are checked.
                if (deviceType == DeviceType.LiftRelayBoard)
                {
                    var cfgs = dbContext.Devices.Join(dbContext.DeviceConfigs, device => device.Id, config => config.DeviceId, (device, config) => new { device, config })
                        .Where(x => x.device.Type == DeviceType.LiftRelayBoard
                            && x.device.ParentId == _controllerData.Id
                            && x.device.Address == liftNo
                            && x.device.IsDeleted == false);

                    //Get mapping between socket and floor relays
                    if (cfgs.Any())
                    {
                        // Only the first matching config is used.
                        var cfg = cfgs.FirstOrDefault().config;
                        if (cfg != null && !string.IsNullOrEmpty(cfg.ConfigData))
                        {
                            var data = JsonSerializer.Deserialize<StandardLiftData>(cfg.ConfigData);
                            //0 indicates an unused relay, we start at index zero because the array is 0 index based.
                            for (int i = 1; i <= 10; i++)
                            {
                                if (data.FloorRelays[i - 1] > 0) 
                                {
                                    // Relay slot i maps to array index i-1. A nonzero entry marks
                                    // relay i as in use.
                                    configuredFloors.Add(i);
                                }
                            }
                        }
                    } 
                }
            }
            
            //Loop through all relay states.
            for (int i = 1; i <= _statusLength; i++)
            {
                // The byte is read before the skip check so the offset advances for every
                // position, including unconfigured floors.
                byte ds = response.GetByte(ref offset, 0);
                string floorRelayUid = UidHelper.BuildDeviceUid(DeviceType.LiftFloor, _controllerData.Id, liftNo, i);

                //Don't process undefined floors, except for Floor unit returns all floors.
                if (deviceType != DeviceType.LiftDoorRelayBoard && configuredFloors.Contains(i) == false)
                    continue;

                //Prepare data for history
                List<EventCode> codes = new List<EventCode>();
                // Bit 0 always yields Active or Inactive, and bits 1 and 2 add more codes. For
                // example, 0x03 gives Active and Called.
                codes.Add(TcUtility.IsBitSet(ds, 0) ? EventCode.LiftFloorActive : EventCode.LiftFloorInactive); //Output relay status
                if (TcUtility.IsBitSet(ds, 1))
                    codes.Add(EventCode.LiftFloorCalled); //Call button status
                if (TcUtility.IsBitSet(ds, 2))
                    codes.Add(EventCode.LiftFloorCallCancel); //Call cancel status

                // One queue entry per floor carries all of its codes.
                await Api.EventServiceClient.AddMultiStatusChangedToQueue(floorRelayUid, codes, _commsConnection.WorkerId);
            }
        }
    }
}
