/*
 * Retrieves door and lift configuration for one controller over a requested device-number range.
 * It splits that range into segments and hands each to a specialised retrieval handler. NAC-model
 * controllers send the whole range to a single NAC door/lift handler, with the upper bound
 * adjusted by the model stored at the Nac4 address. Other controllers send 1–16 and 65–80 through
 * standard door, lift and RAS handlers, and match numbers from 17 up against NAC, multi-card
 * reader and smart controllers found in the database. Every helper creates a fresh handler on the
 * shared connection and calls SetParameterAsync before ExecuteCommandAsync. Entity names are
 * fetched once at the end, and only after every step has succeeded.
 */
using System.Text.Json;
using quadavan.Common;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
[Config(DeviceType.NacDoor)]
[Config(DeviceType.NacLift)]
[Config(DeviceType.CommonDoor)]
internal class RetrieveCommonDoorRasConfig : RetrieveCommonConfig
{
    public RetrieveCommonDoorRasConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        // Selects the RAS record-number request header for this command.
        _header = Header.RetrieveRasRecordNo;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var errorCode = ErrorCode.Success;
        var startDevNo = _msg.StartUid.GetDeviceNumber();
        var endDevNo = _msg.EndUid.GetDeviceNumber();
        // A reversed range collapses to a single device; for example, start 10 and end 5 become
        // 10..10.
        if (endDevNo < startDevNo)
            endDevNo = startDevNo;

        if (_controllerData.Model.IsNACModel())
        {
            // NAC controllers address at most eight records, so both bounds are capped at 8.
            if (endDevNo > 8)
                endDevNo = 8;
            if (startDevNo > 8)
                startDevNo = 8;
            // Reads the model of the non-deleted device at the Nac4 address under this controller;
            // when there is none, the null model falls to the default case and the capped bound
            // stays.
            var model = _dbContext.Devices.Where(x => x.Address == (int)DgpNo.Nac4 && x.ParentId == _controllerData.Id && x.IsDeleted == false)
                .Select(x => x.Model).FirstOrDefault();
            switch ((DgpModel?)model)
            {
            case DgpModel.Nac4EevDoor:
            case DgpModel.Nac4AethosDoor:
                // These models replace the requested upper bound with a fixed door count, whatever
                // end was asked for.
                endDevNo = 4;
                break;
            case DgpModel.Nac5LfIcMultiCardReader:
            case DgpModel.Nac5EkiTouchMultiCardReader:
                endDevNo = 2;
                break;
            case DgpModel.Nac4:
                // A plain Nac4 gets 8 or 4 doors, depending on the license bit in its stored
                // config.
                endDevNo = GetMaxLicensedDoor((int)DgpNo.Nac4);
                break;
            default: break;
            }
            errorCode = await RetrieveNacDoorLiftData((int)DgpNo.Nac4, startDevNo, endDevNo);
            return errorCode;
        }
        else
        {
            if (startDevNo <= 16) // DGP1
            {
                // The DGP1 segment is cut at 16; for a request of 5..70 this block fetches 5..16.
                var end = endDevNo > 16 ? 16 : endDevNo;
                errorCode = await RetrievePanelDoorLiftConfig(startDevNo, end);
                if (errorCode != ErrorCode.Success)
                    return errorCode;
            }

            // The DGP4 segment is the overlap with 65..80; for a request of 5..70 it fetches
            // 65..70, and 17..64 is left to the database-driven block below.
            if (endDevNo >= 65 && startDevNo <= 80) // DGP4
            {
                var start = startDevNo < 65 ? 65 : startDevNo;
                var end = endDevNo < 80 ? endDevNo : 80;
                errorCode = await RetrievePanelDoorLiftConfig(start, end);
                if (errorCode != ErrorCode.Success)
                    return errorCode;
            }

            if (endDevNo >= 17)
            {
                // Finds non-deleted NAC, multi-card reader and smart controllers, with their
                // stored config, under the controller encoded in StartUid.
                var data = from device in _dbContext.Devices
                           join cfg in _dbContext.DeviceConfigs on device.Id equals cfg.DeviceId
                           where (device.Type == DeviceType.Nac5EkiTouchMultiCardReader || device.Type == DeviceType.Nac5LfIcMultiCardReader || device.Type == DeviceType.NacController || device.Type == DeviceType.SmartDoorController || device.Type == DeviceType.SmartLiftController) && device.ParentId == UidHelper.GetControllerId(_msg.StartUid)
                           && device.IsDeleted == false
                           select new { device.DeviceUid, cfg.ConfigData };
                if (data.Any()) // V8 multi doors
                {
                    var dataArr = data.ToArray();
                    for (var i = 0; i < dataArr.Length; i++)
                    {
                        var item = dataArr[i];
                        var deviceType = item.DeviceUid.GetDeviceType();
                        var deviceNo = item.DeviceUid.GetDeviceNumber();
                        int stepDevNo = 4;
                        int dgpMaxDoor;
                        NacMode nacMode = NacMode.Mode0;
                        var isNac = false;
                        NacGroupedData? parsedData;
                        // A device with no config, or whose config lacks CommonDgpOptions, keeps
                        // isNac false and is skipped.
                        if (!string.IsNullOrEmpty(item.ConfigData))
                        {
                            parsedData = JsonSerializer.Deserialize<NacGroupedData>(item.ConfigData);
                            if (parsedData != null && parsedData.CommonDgpOptions != null)
                            {
                                nacMode = parsedData.CommonDgpOptions.Mode;
                                if (nacMode == NacMode.Mode4)
                                {
                                    // Mode4 widens the device's block of doors from 4 to 8.
                                    stepDevNo = 8;
                                }
                                // Only devices with bit 0x80 of the common flags set are
                                // processed.
                                isNac = (parsedData.CommonDgpOptions.Flags & 128) > 0;
                            }
                        }
                        if (!isNac)
                            continue;
                        // dgpMaxDoor is used below as the first door number of this device's
                        // block, which spans stepDevNo numbers.
                        dgpMaxDoor = ServiceCoreConsts.NacStartDoorNo(deviceNo);
                        if (deviceType == DeviceType.Nac5EkiTouchMultiCardReader || deviceType == DeviceType.Nac5LfIcMultiCardReader)
                            stepDevNo = 2;
                        // Skips devices whose block does not overlap the request; a block starting
                        // at 17 with step 4 covers 17..20, so a request of 19..30 overlaps it.
                        if (endDevNo < dgpMaxDoor || startDevNo >= (dgpMaxDoor + stepDevNo))
                            continue;
                        if (deviceType == DeviceType.NacController) // for NAC recorder
                        {
                            // In these NAC modes no door/lift records are fetched for the NAC
                            // controller.
                            if (nacMode == NacMode.Mode2 || nacMode == NacMode.Mode3 || nacMode == NacMode.Mode5 || nacMode == NacMode.Mode7)
                                continue;

                            // Converts to 1-based record numbers inside the block; with the block
                            // at 17, step 4 and a request of 19..30, s is 3 and e is 4, and a
                            // request of 15..18 gives 1..2.
                            int s = startDevNo < dgpMaxDoor ? 1 : (startDevNo - dgpMaxDoor) + 1;
                            int e = endDevNo < (dgpMaxDoor + stepDevNo) ? (endDevNo - dgpMaxDoor) + 1 : stepDevNo;
                            errorCode = await RetrieveNacDoorLiftData(deviceNo, s, e);
                        }
                        else
                        {
                            // Readers and smart controllers use absolute door numbers clipped to
                            // the block; with the block at 17, step 4 and a request of 19..30, the
                            // range becomes 19..20.
                            int lastDevNo = (endDevNo < (dgpMaxDoor + stepDevNo) ? endDevNo : (dgpMaxDoor + stepDevNo) - 1);
                            // dgpMaxDoor is reused here as the clipped start number.
                            dgpMaxDoor = startDevNo < dgpMaxDoor ? dgpMaxDoor : startDevNo;
                            if (deviceType == DeviceType.Nac5EkiTouchMultiCardReader || deviceType == DeviceType.Nac5LfIcMultiCardReader)
                            {
                                errorCode = await RetrieveStandardDoorLiftData(dgpMaxDoor, lastDevNo);
                            }
                            else if (deviceType == DeviceType.SmartDoorController)
                            {
                                errorCode = await RetrieveV8DoorData(dgpMaxDoor, lastDevNo);
                            }
                            else if (deviceType == DeviceType.SmartLiftController)
                            {
                                errorCode = await RetrieveV8LiftData(dgpMaxDoor, lastDevNo);
                            }
                        }
                        // The first failing device stops the loop, and its code is returned.
                        if (errorCode != ErrorCode.Success)
                            break;
                    }
                }
            }
        }

        // Names are retrieved once here, which is why the sub-handlers run with RetrieveName
        // turned off.
        if (errorCode == ErrorCode.Success)
            errorCode = await RetrieveEntityName(Header.RetrieveRasEntityData);

        // The event depends on CheckErrorCodeAndContinue, not on strict success.
        if (errorCode.CheckErrorCodeAndContinue())
            await RaiseRetrievingEventAsync(EventCode.ConfigRetrievingDoor);

        return errorCode;
    }

    /// <summary>
    /// NAC UIDs carry the DGP number plus record numbers that are local to that DGP.
    /// </summary>
    private async Task<ErrorCode> RetrieveNacDoorLiftData(int dgpNo, int startRec, int endRec)
    {
        var handler = new RetrieveNacDoorLiftConfig(_commsConnection);
        await handler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.NacDoor, _controllerData.Id, dgpNo, startRec),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.NacDoor, _controllerData.Id, dgpNo, endRec)
        });
        return await handler.ExecuteCommandAsync();
    }

    /// <summary>
    /// RAS records are fetched only after the standard door and lift records have both succeeded.
    /// </summary>
    private async Task<ErrorCode> RetrievePanelDoorLiftConfig(int startRec, int endRec)
    {
        ErrorCode result = await RetrieveStandardDoorLiftData(startRec, endRec);

        if (result == ErrorCode.Success)
        {
            // ドアはRAS
            var doorHandler = new RetrieveRasConfig(_commsConnection);
            await doorHandler.SetParameterAsync(new RetrieveDeviceMsg()
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.Ras, _controllerData.Id, startRec),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.Ras, _controllerData.Id, endRec)
            });
            doorHandler.RetrieveName = false;
            result = await doorHandler.ExecuteCommandAsync();
        }

        return result;
    }

    /// <summary>
    /// The lift is fetched only if the door succeeds, so a door failure is returned as is.
    /// </summary>
    private async Task<ErrorCode> RetrieveStandardDoorLiftData(int startRec, int endRec)
    {
        // ドアは標準型
        var doorHandler = new RetrieveStandardDoorConfig(_commsConnection);
        await doorHandler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.Door, _controllerData.Id, startRec),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.Door, _controllerData.Id, endRec)
        });
        ErrorCode result = await doorHandler.ExecuteCommandAsync();
        if (result == ErrorCode.Success)
        {
            // EVは標準型
            var liftHandler = new RetrieveStandardLiftConfig(_commsConnection);
            await liftHandler.SetParameterAsync(new RetrieveDeviceMsg()
            {
                StartUid = UidHelper.BuildDeviceUid(DeviceType.Lift, _controllerData.Id, startRec),
                EndUid = UidHelper.BuildDeviceUid(DeviceType.Lift, _controllerData.Id, endRec)
            });
            result = await liftHandler.ExecuteCommandAsync();
        }

        return result;
    }

    /// <summary>
    /// Fetches smart door records over absolute door numbers, without names.
    /// </summary>
    private async Task<ErrorCode> RetrieveV8DoorData(int doorStart, int doorEnd)
    {
        var handler = new RetrieveV8DoorConfig(_commsConnection);
        await handler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.SmartDoor, _controllerData.Id, doorStart),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.SmartDoor, _controllerData.Id, doorEnd)
        });
        handler.RetrieveName = false;
        return await handler.ExecuteCommandAsync();
    }

    /// <summary>
    /// Fetches smart lift records over the same absolute numbering, without names.
    /// </summary>
    private async Task<ErrorCode> RetrieveV8LiftData(int doorStart, int doorEnd)
    {
        var lifthandler = new RetrieveV8LiftConfig(_commsConnection);
        await lifthandler.SetParameterAsync(new RetrieveDeviceMsg()
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.SmartLift, _controllerData.Id, doorStart),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.SmartLift, _controllerData.Id, doorEnd)
        });
        lifthandler.RetrieveName = false;
        return await lifthandler.ExecuteCommandAsync();
    }

    /// <summary>
    /// Returns 4 when there is no NAC controller config at this address, when the config is empty,
    /// or when it lacks CommonDgpOptions; bit 0 of LicenseStatus raises the count to 8.
    /// </summary>
    private int GetMaxLicensedDoor(int dgpNo)
    {
        var maxDoors = 4;
        var tmp = (from dev in _dbContext.Devices
                       join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                       where dev.ParentId == _controllerData.Id && dev.Type == DeviceType.NacController && dev.Address == dgpNo && dev.IsDeleted == false
                       select new { ConfigData = cfg.ConfigData }).FirstOrDefault();
        if (tmp != null && !string.IsNullOrEmpty(tmp.ConfigData))
        {
            var data = JsonSerializer.Deserialize<NacGroupedData>(tmp.ConfigData);
            if (data.CommonDgpOptions != null)
                maxDoors = ((data.CommonDgpOptions.LicenseStatus & 0x1) > 0) ? 8 : 4;
        }
        return maxDoors;
    }

    protected override DeviceType GetDeviceType(byte[] packet)
    {
        var offset = 0;
        // The first byte of the packet is the record number that is matched against stored device
        // numbers.
        var recordNo = packet.GetByte(ref offset);
        var devices = _dbContext.Devices.Where(item =>
item.ParentId == _controllerData.Id &&
(item.Type == DeviceType.Door || item.Type == DeviceType.Lift || item.Type == DeviceType.NacDoor || item.Type == DeviceType.NacLift || item.Type == DeviceType.SmartDoor || item.Type == DeviceType.SmartLift)
&& item.IsDeleted == false).Select(item => new { DeviceUid = item.DeviceUid, Type = item.Type });
        if (devices.Any())
        {
            // Matching happens in memory after ToArray; if a door and a lift share a number, the
            // first row returned wins.
            var tmp = devices.ToArray().FirstOrDefault(x => x.DeviceUid.GetDeviceNumber() == recordNo);
            if (tmp != null)
                return tmp.Type;
        }
        // Any record number with no matching door or lift device is treated as RAS.
        return DeviceType.Ras;
    }

    protected override string DecodePacket(byte[] packet)
    {
        return base.DecodePacket(packet);
    }
}
}
