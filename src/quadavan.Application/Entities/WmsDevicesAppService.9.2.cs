/*
 * Checks whether a controller still has a free record slot in a range, and converts the LcLift
 * devices under a keypad's parent into NacLift devices. ConvertLiftToV8Async gets shared
 * conversion data from SetupNacConversionAsync and finds the LcLift records in the four-address
 * window that starts at NacStartDoorNo of the keypad number. For each lift it rewrites the type,
 * UID and grouped config, adds one floor input and one floor output sub-device per floor, and
 * creates its reader. Dgp ids found while mapping keys, inputs and relays go into
 * data.assignedDgps, which becomes the parent's Nac config. Problems are reported through the
 * shared _warnings list and _error string.
 */
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
                        /// <summary>
                        /// Returns true when the range deviceRangeMin to deviceRangeMax inclusive
                        /// yields a positive slot that is neither system reserved nor already used
                        /// by a link of this device type on the controller. FirstOrDefault gives 0
                        /// when nothing is left, which reads as false.
                        /// </summary>
                        private async Task<bool> IsRangeBetweenExistingConfiguredRangeAsync(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            // Collects the RecordNo of every link on this controller whose device has the same
            // type. Both enum sides are cast to int so the comparison can be translated into the
            // database query.
            var existingDeviceRange = await (from link in _tzLinkRepository.GetAll()
                                             join dev in _deviceRepository.GetAll()
                                                 on link.DeviceId equals dev.Id
                                             where link.ControllerId == controllerId
                                                   && (int)dev.Type == (int)deviceType
                                             select link.RecordNo).ToListAsync();



            // Slots 25 through 41 inclusive, 17 values in all, are excluded from every range,
            // whatever the device type.
            HashSet<int> systemReservedReaderSlots = new HashSet<int>();

            for (int i = 25; i <= 41; i++)
            {
                systemReservedReaderSlots.Add(i);
            }
            // The count is max minus min plus one, so a max below min gives a negative count and
            // Enumerable.Range throws. Example: for the range 20 to 30, with 20 to 24 already
            // used, nothing is left after removing the reserved slots 25 to 30, so the result is 0
            // and the method returns false.
            if (Enumerable.Range(deviceRangeMin, deviceRangeMax - deviceRangeMin + 1).Except(systemReservedReaderSlots).Except(existingDeviceRange).FirstOrDefault() > 0)
            {
                return true;
            }

            return false;
        }
        

        /// <summary>
        /// Returns false and sets _error when setup fails or a lift config is missing or cannot be
        /// parsed. Lifts handled before the failure have already been written by then. Returns true
        /// when every lift was processed, including when there was nothing to convert.
        /// </summary>
        private async Task<bool> ConvertLiftToV8Async(Device umsDevice, ConvertDeviceType targetType)
        {
            var userId = (int)GetCurrentUser().Id;
            var setupData = await SetupNacConversionAsync(
                umsDevice, targetType, userId,
                createReaders: true, createDoors: true);
            // A null result means setup could not be done, so nothing is converted.
            if (setupData == null) return false;

            var (data, parentDevice) = setupData.Value;

            var keypadNumber = UidHelper.GetDeviceNumber(umsDevice.DeviceUid);

            // Calculate door range for this keypad
            var startDoorNo = ServiceCoreConsts.NacStartDoorNo(keypadNumber);
            // The window holds four addresses, startDoorNo through startDoorNo+3. Lifts outside it
            // under the same parent are left alone.
            var endDoorNo = startDoorNo + 3;

            var v8Lifts = await _deviceRepository.GetAll()
                .Where(x => x.Type == DeviceType.LcLift
                    && x.IsDeleted != true
                    && x.ParentId == umsDevice.ParentId
                    && x.Address >= startDoorNo && x.Address <= endDoorNo)
                .ToListAsync();

            if (!v8Lifts.Any())
            {
                _warnings.Add("No lift records found for 4LC controller");
                // Success is reported here, but the code returns before the Dgp list is rebuilt
                // and before the parent config is stored or saved.
                return true;
            }

            var keypadNacBaseAddress = parentDevice.Address.Value;
            // This is the Nac address that lift 0 of this window maps to on the parent keypad.
            // Each lift is offset from it by its own distance from startDoorNo.
            var liftDeviceNacAddress = ServiceCoreConsts.NacStartDoorNo(keypadNacBaseAddress);

            foreach (var v8Lift in v8Lifts)
            {
                var v8LiftConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == v8Lift.Id);
                if (v8LiftConfig == null)
                {
                    _error = $"Config record for lift {v8Lift.Name} does not exist";
                    return false;
                }


                V8LiftData? v8LiftData;
                try
                {
                    v8LiftData = JsonSerializer.Deserialize<V8LiftData>(v8LiftConfig.ConfigData);
                }
                catch
                {
                    _error = $"Failed to parse lift config {v8Lift.Name}";
                    return false;
                }

                // Transition lift security key mapping
                int liftKeySet = 0;

                // When there is no positive key, liftKeySet stays 0. Keys 1 to 32 map directly
                // onto the 0x01000000 base. Higher keys are split into groups of 32 per Dgp.
                // Example: key 40 gives adjustedKey 7, dgpId 1 and input 8, so the value is
                // 0x04000000 + 0x10000 + 8.
                if (v8LiftData.SecurityKey != null && v8LiftData.SecurityKey > 0)
                {
                    //convert to default Dgp security mapping for existing lifts
                    var keyNumber = v8LiftData.SecurityKey.Value;
                    if (keyNumber <= 32)
                        liftKeySet = 0x01000000 + keyNumber;
                    else
                    {
                        var adjustedKey = keyNumber - 32 - 1;
                        var dgpId = (adjustedKey / 32) + 1;
                        var input = adjustedKey % 32 + 1;
                        liftKeySet = 0x04000000 + (dgpId << 16) + input;
                        data.assignedDgps.Add(dgpId);
                    }
                }

                NacLiftGroupedData liftGroupedConfigDto = new NacLiftGroupedData
                {
                    AccessOptionsData = new NacDoorAccessOptionsData
                    {
                        AccessTime = Convert4DCTime(v8LiftData.AccessTime),
                        ExtendedAccessTime = Convert4DCTime(v8LiftData.ExtendedAccessTime)
                    },

                    GeneralOptionsData = new NacLiftGeneralData
                    {
                        SecurityGroup = v8LiftData.SecurityGroup ?? 0,
                        SecurityKeyLocation = new NacMappingData(liftKeySet),
                        LiftFlags = v8LiftData.LiftFlags
                    },

                    HLLOptionsData = new NacLiftHLLOptionsData
                    {
                        LiftBank = v8LiftData.LiftBank ?? 0,
                        LiftCar = v8LiftData.LiftCar ?? 0,
                        TotalFloors = v8LiftData.TotalFloors,
                        LiftFlags = v8LiftData.LiftFlags,
                        LandingFloors = v8LiftData.LandingFloors
                    }
                };


                v8Lift.Type = DeviceType.NacLift;
                // The type has to be changed first because the new UID is built from it. The UID
                // is read again further down to place the lift's reader.
                v8Lift.DeviceUid = UidHelper.BuildDeviceUid(v8Lift.Type, v8Lift.ParentId!.Value, v8Lift.Address!.Value);

                // The grouped config is written before the floor checks, so a lift skipped below
                // still ends up as a NacLift with this config.
                await UpdateSubDeviceConfigAsync(v8Lift, JsonSerializer.Serialize(liftGroupedConfigDto));

                if (!v8LiftData.StartFloor.HasValue
                    || !v8LiftData.LastFloor.HasValue
                    || !v8LiftData.StartingInput.HasValue
                    || !v8LiftData.StartingRelay.HasValue)
                {
                    _warnings.Add($"Lift {v8Lift.Name} missing floor/relay/input data, skipping floor mappings");
                    // This also skips reader creation for the lift, not just the floor mappings.
                    continue;
                }

                // Inputs follow the floors one to one, starting at StartingInput. Offsets up to 32
                // stay on bus 1. Higher offsets go to bus 2 in blocks of 32 per Dgp. Example:
                // StartingInput 30 with floor StartFloor+4 gives offset 34, so devNo 1, Dgp 1,
                // device 2.
                for (int floor = v8LiftData.StartFloor.Value; floor <= v8LiftData.LastFloor.Value; floor++)
                {
                    var offset = (v8LiftData.StartingInput.Value + (floor - v8LiftData.StartFloor.Value));
                    byte busAddress;
                    byte subAddress;
                    ushort deviceNumber;

                    if (offset > 32)
                    {
                        int devNo = offset - 32 - 1;
                        var dgpId = (devNo / 32) + 1;
                        busAddress = 2;
                        subAddress = (byte)dgpId;
                        deviceNumber = (ushort)(devNo % 32 + 1);

                        data.assignedDgps.Add(dgpId);
                    }
                    else
                    {
                        busAddress = 1;
                        subAddress = 0;
                        deviceNumber = (ushort)offset;
                    }

                    await AddSubDeviceConfigAsync(
                        CreateNacSubDevice(v8Lift, DeviceType.NacLiftFloorInput, floor),
                        JsonSerializer.Serialize(new NacLiftFloorInputMappingData
                        {
                            MappedInput = new NacMappingData
                            {
                                BusAddress = busAddress,
                                SubAddress = subAddress,
                                DeviceNumber = deviceNumber
                            }
                        }));

                }

                // Relays use the same scheme with a limit of 512 on bus 1 and blocks of 16 per
                // Dgp. Example: offset 530 gives devNo 17, Dgp 2, device 2.
                for (int floor = v8LiftData.StartFloor.Value; floor <= v8LiftData.LastFloor.Value; floor++)
                {
                    var offset = (v8LiftData.StartingRelay.Value + (floor - v8LiftData.StartFloor.Value));
                    byte busAddress;
                    byte subAddress;
                    ushort deviceNumber;

                    if (offset > 512)
                    {
                        int devNo = offset - 512 - 1;
                        var dgpId = (devNo / 16) + 1;
                        busAddress = 2;
                        subAddress = (byte)dgpId;
                        deviceNumber = (ushort)(devNo % 16 + 1);

                        data.assignedDgps.Add(dgpId);
                    }
                    else
                    {
                        busAddress = 1;
                        subAddress = 0;
                        deviceNumber = (ushort)offset;
                    }

                    await AddSubDeviceConfigAsync(
                        CreateNacSubDevice(v8Lift, DeviceType.NacLiftFloorOutput, floor),
                        JsonSerializer.Serialize(new NacLiftFloorOutputMappingData
                        {
                            MappedOutput = new NacMappingData
                            {
                                BusAddress = busAddress,
                                SubAddress = subAddress,
                                DeviceNumber = deviceNumber
                            }
                        }));

                }

                var uidDeviceNo = UidHelper.GetDeviceNumber(v8Lift.DeviceUid);
                var targetNacAddress = liftDeviceNacAddress + (uidDeviceNo - startDoorNo);
                // Example: a lift whose UID device number is startDoorNo+2 gets Nac address
                // liftDeviceNacAddress+2 and reader number 3.
                var mappedReaderNumber = (byte)(uidDeviceNo - startDoorNo + 1);

                await CreateReadersForSlotAsync(
                    umsDevice, parentDevice, data,
                    uidDeviceNo, mappedReaderNumber, targetNacAddress,
                    targetType);
            }

            // Clearing first makes the list reflect only the Dgp ids gathered in this run. Without
            // it, entries already in the config would be kept alongside them.
            data.nacConfig.NacAssignedDgps.Clear();

            foreach (var assignedDgpId in data.assignedDgps)
            {
                // Dgp 1 and 2 get the LcLiftWithDgp model and the "DWI " name prefix only for a
                // V8Templated target. All other Dgp ids get Standard and the "StdDGP " prefix.
                var dgpModel = (assignedDgpId == 1 || assignedDgpId == 2) && targetType == ConvertDeviceType.V8Templated
                    ? DgpModel.LcLiftWithDgp
                    : DgpModel.Standard;

                data.nacConfig.NacAssignedDgps.Add(new NacAssignedDgpDto
                {
                    Address = assignedDgpId,
                    Name = $"{(dgpModel == DgpModel.LcLiftWithDgp ? "DWI " : "StdDGP ")}{assignedDgpId}",
                    DeviceModel = (ushort)dgpModel,
                    Options = 1
                });
            }

            // Runs after the Dgp list is rebuilt and before the config is serialized, so its
            // changes are part of what gets stored.
            BuildNacAssignedRases(data);

            // The updated config is first stored as the parent device's config and then saved
            // through SaveNacConfigDataAsync under the current user.
            await UpdateSubDeviceConfigAsync(parentDevice, JsonSerializer.Serialize(data.nacConfig));
            await SaveNacConfigDataAsync(parentDevice, data.nacConfig, userId);

            return true;
        }
    }
}
