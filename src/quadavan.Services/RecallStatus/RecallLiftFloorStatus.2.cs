/*
 * Recalls lift floor status for outdoor, card-reader-out and basement lift devices, as a second
 * pass after the inherited door-status pass. ExecuteCommandAsync switches the shared _header to
 * the lift status header before running the command again. ParseResponsePacket then sets
 * _statusLength, the number of floor bytes to read. ProcessRecallResponse sends replies whose
 * first byte is 0x6d to UpdateStatusAsync, which queues per-floor status events for the floors
 * configured in the database. A single StatusRequestComplete event is raised at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Models;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.CardReaderOut)]
    [Config(DeviceType.OutDoor)]
    [Config(DeviceType.Basement)]
    class RecallLiftFloorStatus : RecallDoorStatus
    {
        /// <summary>
        /// When true, ExecuteCommandAsync skips the base door-status pass and runs only the lift
        /// pass. Nothing here sets it, so it is false unless a subclass or caller changes it.
        /// </summary>
        protected bool _skipDoorStatusRequest;

        public RecallLiftFloorStatus(ICommsConnection commsConnection)
          : base(commsConnection)
        {

        }

        /// <summary>
        /// Ignores recordNo and accepts every record as long as the device type is one of the three
        /// named in the Config attributes.
        /// </summary>
        protected override bool IsValidRecordType(int recordNo)
        {
            return (this._doorLiftType == DeviceType.CardReaderOut
                || this._doorLiftType == DeviceType.OutDoor
                || this._doorLiftType == DeviceType.Basement);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = ErrorCode.NoError;
            // Set before the base call so the door-status pass does not raise its own completion
            // event; only StatusRequestComplete is raised, after the lift pass.
            this._skipRaisingCompleteEvent = true;

            // The returned code comes from the door pass alone, and stays NoError when that pass
            // is skipped.
            if(!this._skipDoorStatusRequest)
                erc  = await base.ExecuteCommandAsync();

            // Must be switched before RunCommand, because ParseResponsePacket chooses the floor
            // count by checking _header.
            this._header = Header.UmsDoorLiftStatus;
            await this.RunCommand();
            // Raised even if the door pass returned an error code.
            await this.RaiseRequestingEventAsync(EventCode.StatusRequestComplete);

            return erc;
        }

        protected override List<byte[]> ParseResponsePacket(byte[] response)
        {
            if (this._header == Header.UmsDoorLiftStatus)
            {
                // OutDoor lifts report 10 floors, while CardReaderOut and Basement default to 64.
                this._statusLength = this._doorLiftType == DeviceType.OutDoor ? 10 : 64;

                // For a card-reader-out reply at least 7 bytes long, with a zero low nibble in
                // byte 1 and 0x6d at index 5, the floor count comes from the reply itself. For
                // example, a value of 17 at index 6 gives 16 floors.
                if (this._doorLiftType == DeviceType.CardReaderOut && response.Length >= 7 && ((response[1] & 0xf) == 0) && TcUtility.GetByte(response, 5) == 0x6d)
                    this._statusLength = TcUtility.GetByte(response, 6) - 1;
            }

            return base.ParseResponsePacket(response);
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            // Any other reply falls back to door-status handling.
            if (TcUtility.GetByte(response, 0, 0) == 0x6d)
                await this.UpdateStatusAsync(response, this._currentRecordNo, this._doorLiftType);
            else
                await base.ProcessRecallResponse(response);
        }

        /// <summary>
        /// liftNo is the record number currently being recalled.
        /// </summary>
        protected async Task UpdateStatusAsync(byte[] response, int liftNo, DeviceType deviceType)
        {
            var dbFloorRelays = UidHelper.BuildDeviceUid(deviceType, this._controllerData.Id, liftNo);
            // Floor status bytes start at index 3 and take one byte per floor.
            int offset = 3;
            List<int> configuredFloors = new List<int>();

            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                if (deviceType == DeviceType.CardReaderOut)
                {
                    // For card-reader-out, the configured floors are the device numbers of the
                    // non-deleted LiftInDoor and LiftOutDoor devices under this controller. The
                    // first ToList materialises the UIDs so that GetDeviceNumber runs in memory.
                    configuredFloors = context.Devices.Where(x =>
                         (x.Type == (int)DeviceType.LiftInDoor ||
                         x.Type == (int)DeviceType.LiftOutDoor) &&
                         x.ParentId == this._controllerData.Id &&
                         x.IsDeleted == false)
                         .Select(x => x.DeviceUid)
                         .ToList()
                         .Select(x => UidHelper.GetDeviceNumber(x))
                         .ToList();
                }
                else if (deviceType == DeviceType.OutDoor)
                {
                    // Takes the first config of the non-deleted OutDoor device whose Address
                    // matches this lift number.
                    var config = (from x in context.Devices
                                 join cfg in context.DeviceConfigs on x.Id equals cfg.DeviceId
                                 where x.Type == (int)DeviceType.OutDoor &&
                                 x.ParentId == this._controllerData.Id &&
                                 x.Address == liftNo &&
                                 x.IsDeleted == false
                                  select new { cfg })
                                 .FirstOrDefault();

                    // With no device, config or config text, configuredFloors stays empty and no
                    // OutDoor floor raises events.
                    if (config != null && config.cfg != null && !string.IsNullOrEmpty(config.cfg.ConfigData))
                    {
                        StandardLiftData data = JsonSerializer.Deserialize<StandardLiftData>(config.cfg.ConfigData);
                        // Floor i counts as configured when its relay entry is above zero. For
                        // example, FloorRelays starting {3, 0, 5} marks floors 1 and 3.
                        for (int i = 1; i <= 10; i++)
                        {
                            if (data.FloorRelays[i - 1] > 0)
                                configuredFloors.Add(i);
                        }
                    }
                }
            }

            // Basement needs no database lookup, because every floor up to _statusLength is
            // reported.
            for (int floorNo = 1; floorNo <= this._statusLength; floorNo++)
            {
                // The byte is read before the configured check, so skipped floors still advance
                // offset and later floors stay aligned.
                byte liftStatus = TcUtility.GetByte(response, ref offset, 0);
                var dbFloorRelayEx = UidHelper.BuildDeviceUid(DeviceType.SchoduleEventsTimer, this._controllerData.Id, liftNo, floorNo);

                if (deviceType == DeviceType.Basement || configuredFloors.Contains(floorNo))
                {
                    List<EventCode> events = new List<EventCode>();
                    // Bit 0 selects Granted or ExitButtonPressed; bits 1 and 2 add extra events.
                    // For example, 0x05 yields Granted and FloorRelayTimeZoneTriggered.
                    events.Add(TcUtility.IsBitSet(liftStatus, 0) ? EventCode.Granted : EventCode.ExitButtonPressed);
                    if (TcUtility.IsBitSet(liftStatus, 1))
                        events.Add(EventCode.FloorRelayAuthorized);
                    if (TcUtility.IsBitSet(liftStatus, 2))
                        events.Add(EventCode.FloorRelayTimeZoneTriggered);

                    await EventServiceClient.AddMultiStatusChangedToQueue(dbFloorRelayEx, events);
                }
            }
        }
    }
}
