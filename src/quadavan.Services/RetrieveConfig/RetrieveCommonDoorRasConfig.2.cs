/*
 * Retrieves door and lift configuration for one controller over a requested range of door numbers.
 * NAC-model controllers get the range clamped and sent as a single node-group request. Other
 * controllers split the range into panel records 1–16 and 65–80. Numbers from 17 up are matched
 * against grouped child devices in the database, and each match is passed to a type-specific
 * handler. Handlers run one after another on the same connection, and the first error stops the
 * rest. Door names are fetched last, then a retrieved-door event may be raised.
 */
using Abp.EntityFrameworkCore.Uow;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// The three attributes tag this class with the node group, NACX and common door RAS device
    /// types.
    /// </summary>
    [ConfigAttribute(DeviceType.NODEGROUP)]
    [ConfigAttribute(DeviceType.NACX)]
    [ConfigAttribute(DeviceType.COMMONDOOR_RAS)]
    class RetrieveCommonDoorRasConfig : RetrieveCommonConfig
    {
        public RetrieveCommonDoorRasConfig(ICommsConnection commsConnection):
            base(commsConnection)
        {
            _header = GalbevexProtocol.Header.COMMON_DOOR_RAS_GET_ENTITY_CONFIG;
        }

        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            var err = ErrorCode.NoError;

            // Both bounds come from the device-number part of the message UIDs.
            int doorStart = UidHelper.GetDeviceNumber(_msg.StartUid);
            int doorEnd = UidHelper.GetDeviceNumber(_msg.EndUid);

            // A reversed range collapses to one door: start 5, end 3 becomes 5..5.
            if (doorEnd < doorStart)
                doorEnd = doorStart;

            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // NAC controllers are capped at 8 before the node model cuts further. For example,
                // 3..12 becomes 3..8, an RM700V8 node lowers it to 3..2, and the check below makes
                // it 2..2.
                if (doorEnd > 8)
                    doorEnd = 8;

                if (doorStart > 8)
                    doorStart = 8;

                // The node at address 16 limits how many doors the group holds; its model lowers
                // doorEnd to at most 4 or 2, and doorStart is lowered to no more than that end.
                var model = _dbContext.Devices.Where(x => x.Address == 16 && x.ParentId == _controllerData.Id && x.IsDeleted == false)
                    .Select(x => x.Model).FirstOrDefault();

                // With no node at address 16, or with a model not listed below, only the cap of 8
                // applies.
                if (model != null)
                {
                    switch ((DgpModel)model.Value)
                    {
                        case DgpModel.TS2020RdrV8Ext:
                        case DgpModel.RM500V8:
                            if (doorEnd > 4)
                                doorEnd = 4;
                            break;

                        case DgpModel.RM700V8:
                        case DgpModel.RM900V8:
                            if (doorEnd > 2)
                                doorEnd = 2;
                            break;
                    }

                    // Keeps start at or below end after the model cut, so the range stays valid.
                    if (doorStart > doorEnd)
                        doorStart = doorEnd;
                }

                // NAC only need to retrieve Door/Lift
                err = await RetrieveNacDoorLiftData(16, doorStart, doorEnd);
                // This returns early, so the NAC path never retrieves names or raises the
                // retrieved-door event.
                return err;
            }
            else
            {
                // retrieve the standard door/lift
                if (doorStart <= 16)
                {
                    // The first band is clipped at 16: a request for 10..70 fetches 10..16 here.
                    int endRec = doorEnd > 16 ? 16 : doorEnd;
                    err = await RetrievePanelDoorLiftConfig(doorStart, endRec);

                    if (err != ErrorCode.NoError)
                        return err;
                }

                // retrieve the V8 door/lift
                if (doorEnd >= 65 && doorStart <= 80)
                {
                    // The second band is clipped to 65..80: the same 10..70 request fetches 65..70
                    // here. Numbers 17–64 are reached only through the grouped-device loop below.
                    int startRec = doorStart < 65 ? 65 : doorStart;
                    int endRec = doorEnd < 80 ? doorEnd : 80;

                    err = await RetrievePanelDoorLiftConfig(startRec, endRec);

                    if (err != ErrorCode.NoError)
                        return err;
                }

                // The type filter takes every device type whose enum value lies from STANDARD_DOOR
                // to DOORLIFT. The parent is the controller id taken from StartUid.
                if (doorEnd >= 17)
                {
                    var query = from x in _dbContext.Devices
                                join cfg in _dbContext.DeviceConfigs
                                on x.Id equals cfg.DeviceId
                                where x.Type >= DeviceType.STANDARD_DOOR
                                   && x.Type <= DeviceType.DOORLIFT
                                   && x.ParentId == UidHelper.GetControllerId(_msg.StartUid)
                                   && x.IsDeleted == false
                                select new
                                {
                                    x.DeviceUid,
                                    cfg.ConfigData
                                };

                    // An empty result skips the loop and leaves err as NoError.
                    if (query.Any())
                    {
                        foreach (var item in query.ToArray())
                        {
                            var deviceType = UidHelper.GetDeviceType(item.DeviceUid);
                            int deviceNo = UidHelper.GetDeviceNumber(item.DeviceUid);

                            // Each grouped device covers 4 slots by default, 8 in TwoReaders mode,
                            // and 2 for a STANDARD_DOOR in any mode.
                            int nacNo = 4;
                            NacMode mode = NacMode.None;
                            bool isGrouped = false;

                            if (!string.IsNullOrEmpty(item.ConfigData))
                            {
                                var grouped = JsonSerializer.Deserialize<NacGroupedData>(item.ConfigData);
                                if (grouped != null)
                                {
                                    mode = grouped.CommonDgpOptions.Mode;
                                    if (mode == NacMode.TwoReaders)
                                        nacNo = 8;
                                    // A device counts as grouped only when bit 7 of its option
                                    // flags is set. Devices with empty config data, or whose
                                    // config deserializes to null, are skipped.
                                    isGrouped = (grouped.CommonDgpOptions.Flags & (1 << 7)) > 0;
                                }
                            }

                            if (!isGrouped)
                                continue;

                            // Each device number owns a window starting at 17 in steps of 4:
                            // device 1 starts at 17, device 3 at 25.
                            int start = (deviceNo - 1) * 4 + 17;

                            if (deviceType == DeviceType.STANDARD_DOOR)
                            {
                                nacNo = 2;
                            }

                            // Skips a device whose window start..start+nacNo-1 misses the request.
                            // With doorStart 20 and device 1 (window 17..20), 20 < 21, so it is
                            // kept.
                            if (doorEnd < start || doorStart >= start + nacNo)
                                continue;

                            if (deviceType == DeviceType.DOORLIFT)
                            {
                                // Door-lift devices in these five modes are skipped entirely.
                                if ((mode == NacMode.AccessModule || mode == NacMode.Suprema || mode == NacMode.OpenCloseWithLED || mode == NacMode.ThreeReaders))
                                    continue;

                                // Door-lift records are positions within the window, counting from
                                // 1. For doorStart 19, doorEnd 30, start 17 and nacNo 8, that
                                // gives fromRec 3 and toRec 8.
                                int fromRec = 1;
                                int toRec = nacNo;

                                if (doorStart > start)
                                    fromRec = doorStart - start + 1;

                                if (doorEnd < start + nacNo)
                                    toRec = doorEnd - start + 1;

                                // The device number is passed as the node-group number here, while
                                // the NAC path passes 16.
                                err = await RetrieveNacDoorLiftData(deviceNo, fromRec, toRec);
                            }
                            else
                            {
                                // Other types use absolute numbers clipped to the window. For
                                // doorStart 18, doorEnd 30, start 17 and nacNo 2, that gives
                                // 18..18.
                                int startRec = doorStart < start ? start : doorStart;
                                int endRec = doorEnd < start + nacNo ? doorEnd : start + nacNo - 1;

                                // A type matching none of these branches fetches nothing and
                                // leaves err unchanged.
                                if (deviceType == DeviceType.STANDARD_DOOR)
                                {
                                    err = await RetrieveStandardDoorLiftData(startRec, endRec);
                                }
                                else if (deviceType == DeviceType.V8_DOOR)
                                {
                                    err = await RetrieveV8DoorData(startRec, endRec);
                                }
                                else if (deviceType == DeviceType.V8_LIFT)
                                {
                                    err = await RetrieveV8LiftData(startRec, endRec);
                                }
                            }

                            // The first failed device ends the loop, and its error decides whether
                            // names are fetched.
                            if (err != ErrorCode.NoError)
                                break;
                        }
                    }
                }
            }

            // Names are requested once, and only when every range above succeeded.
            if (err == ErrorCode.NoError)
            {
                err = await RetrieveEntityName(GalbevexProtocol.Header.GET_DOOR_NAME);
            }

            // Whether the event is raised is decided by CheckErrorCodeAndContinue, not by err
            // being NoError.
            if (ErrorCodeHelper.CheckErrorCodeAndContinue(err))
            {
                await RaiseRetrievingEventAsync(EventCode.RetrievedDoor);
            }

            return err;
        }

        /// <summary>
        /// Builds DOOR_V8 UIDs for the controller and runs a V8 door handler. RetrieveName is set
        /// false on that handler, leaving names to the single request at the end of
        /// ExecuteCommandAsync.
        /// </summary>
        private async Task<ErrorCode> RetrieveV8DoorData(int doorStart, int doorEnd)
        {
            var handler = new RetrieveV8DoorConfig(this._commsConnection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.DOOR_V8, _controllerData.Id, doorStart),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.DOOR_V8, _controllerData.Id, doorEnd)
            });

            handler.RetrieveName = false;
            return await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Same pattern as the V8 door call, with LIFT_V8 UIDs and a V8 lift handler.
        /// </summary>
        private async Task<ErrorCode> RetrieveV8LiftData(int doorStart, int doorEnd)
        {
            var lifthandler = new RetrieveV8LiftConfig(this._commsConnection);
            await lifthandler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.LIFT_V8, _controllerData.Id, doorStart),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.LIFT_V8, _controllerData.Id, doorEnd)
            });

            lifthandler.RetrieveName = false;
            return await lifthandler.ExecuteCommandAsync();
        }

        /// <summary>
        /// The node-group UIDs carry both the node-group number and the record, so one call covers
        /// records startRec..endRec of a single group.
        /// </summary>
        private async Task<ErrorCode> RetrieveNacDoorLiftData(int dgpNo, int startRec, int endRec)
        {
            var handler = new RetrieveNacDoorLiftConfig(_commsConnection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.NODEGROUP, _controllerData.Id, dgpNo, startRec),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.NODEGROUP, _controllerData.Id, dgpNo, endRec)
            });

            return await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Reads the first packet byte as a record number (0–255). It loads the controller's
        /// undeleted door, lift, node group, NACX and V8 devices, then matches them in memory by
        /// device number. It returns the type of the first match, or NONE when nothing matches.
        /// </summary>
        protected override DeviceType GetDeviceType(byte[] packet)
        {
            int offset = 0;
            byte recordNo = TcUtility.GetByte(packet, ref offset);

            var query = from x in _dbContext.Devices
                        where x.ParentId == _controllerData.Id
                        && (x.Type == DeviceType.DOOR ||
                            x.Type == DeviceType.LIFT ||
                            x.Type == DeviceType.NODEGROUP ||
                            x.Type == DeviceType.NACX ||
                            x.Type == DeviceType.DOOR_V8 ||
                            x.Type == DeviceType.LIFT_V8)
                        && x.IsDeleted == false
                        select new { x.DeviceUid, x.Type };
            if (query.Any())
            {
                var data = query
                    .ToArray().FirstOrDefault(x => UidHelper.GetDeviceNumber(x.DeviceUid) == recordNo);

                if (data != null)
                    return (DeviceType)data.Type;
            }

            return DeviceType.NONE;
        }

        /// <summary>
        /// Fetches doors, then lifts, over the same record range. The lift request runs only if the
        /// door request returned NoError.
        /// </summary>
        private async Task<ErrorCode> RetrieveStandardDoorLiftData(int startRec, int endRec)
        {
            RetrieveStandardDoorConfig doorHandler = new RetrieveStandardDoorConfig(this._commsConnection);

            await doorHandler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.DOOR, _controllerData.Id, startRec),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.DOOR, _controllerData.Id, endRec)
            });

            var err = await doorHandler.ExecuteCommandAsync();

            if (err == ErrorCode.NoError)
            {
                var liftHandler = new RetrieveStandardLiftConfig(this._commsConnection);

                await liftHandler.SetParameterAsync(new RetrieveDeviceMsg
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.LIFT, _controllerData.Id, startRec),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.LIFT, _controllerData.Id, endRec)
                });

                err = await liftHandler.ExecuteCommandAsync();
            }

            return err;
        }

        /// <summary>
        /// Runs the standard door and lift retrieval first, then RAS config over the same records,
        /// using NONE-type UIDs with name retrieval turned off. Any error from the first step skips
        /// the RAS request.
        /// </summary>
        private async Task<ErrorCode> RetrievePanelDoorLiftConfig(int startRec, int endRec)
        {
            var err = await RetrieveStandardDoorLiftData(startRec, endRec);

            if (err == ErrorCode.NoError)
            {
                RetrieveRasConfig doorHandler = new RetrieveRasConfig(this._commsConnection);
                await doorHandler.SetParameterAsync(new RetrieveDeviceMsg
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NONE, _controllerData.Id, startRec),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NONE, _controllerData.Id, endRec)
                });

                doorHandler.RetrieveName = false;
                err = await doorHandler.ExecuteCommandAsync();
            }

            return err;
        }

        /// <summary>
        /// Passes the packet to the base decoder unchanged.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            return base.DecodePacket(packet);
        }
    }
}
