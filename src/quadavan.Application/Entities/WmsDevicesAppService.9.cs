/*
 * Converts a 4LC controller's lift devices into NAC lift configuration. After
 * SetupNacConversionAsync returns the conversion data and the parent NAC lift, the V8Lift devices
 * under the same parent within the controller's four door addresses are loaded. Each lift's JSON
 * config is parsed and the device is retyped as a NACLift with a rebuilt UID and new config. Floor
 * input and output sub-devices and readers are then created for it. DGP addresses gathered in
 * data.assignedDgps along the way become the NAC's assigned DGP list, which is saved last, along
 * with the rest of data.nacConfig.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Authorization;
using quadavan.Linq.Extensions;
using Abp.Domain.Repositories;
using Abp.Events.Bus;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Entities.Configurators;
using quadavan.ServiceCore.Shared;
using quadavan.Entities.Dtos;
using quadavan.Authentication.JwtBearer;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Returns false when setup yields null or a lift config is missing or unparsable, with
        /// _error set in the lift cases. Returns true otherwise, including when no lifts are found,
        /// where only a warning is added.
        /// </summary>
        private async Task<bool> ConvertDeviceToNAC(Device umsDevice, ConvertDeviceType targetType)
        {
            int userId = (int)GetCurrentUser().Id;
            (ConversionData ConversionResult, Device parentNacLift)? setupResult = await SetupNacConversionAsync(umsDevice, targetType, userId, true, true);

            if (setupResult == null)
                return false;

            var data = setupResult.Value.ConversionResult;
            var nacLift = setupResult.Value.parentNacLift;

            int deviceNumber = UidHelper.GetDeviceNumber(umsDevice.DeviceUid);
            int startDoorNo = ServiceCoreConsts.NacStartDoorNo(deviceNumber);
            // The controller covers four consecutive door numbers; for example, a start of 5 gives
            // doors 5 to 8 inclusive.
            int endDoorNo = startDoorNo + 3;

            // ==================== ENUMERATE LIFTS ====================
            var v8Lifts = await _deviceRepository.GetAll().Where(x =>
                 x.Type == DeviceType.V8Lift &&
                 x.IsDeleted == false &&
                 x.ParentId == umsDevice.ParentId &&
                 x.Address >= startDoorNo &&
                 x.Address <= endDoorNo).ToListAsync();

            if (!v8Lifts.Any())
            {
                _warnings.Add("No lift records found for 4LC controller");
                // Returns before the NAC config save below, so with no lifts nothing from this
                // method is written to the NAC lift.
                return true;
            }

            // Base for the NAC child addresses computed per lift below, taken from the NAC lift's
            // own address rather than the controller's.
            int nacStartGroup = ServiceCoreConsts.NacStartDoorNo((int)nacLift.Address);

            foreach (var v8Lift in v8Lifts)
            {
                // ==================== LIFT HEADER ====================
                var liftConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == v8Lift.Id);
                // Aborts on the first lift without a config; lifts earlier in the loop have
                // already been retyped and passed to UpdateSubDeviceConfigAsync.
                if (liftConfig == null)
                {
                    _error = "Config record for lift " + v8Lift.Name + " does not exist";
                    return false;
                }

                V8LiftData v8LiftData;
                try
                {
                    v8LiftData = JsonSerializer.Deserialize<V8LiftData>(liftConfig.ConfigData);
                }
                catch
                {
                    _error = "Failed to parse lift config " + v8Lift.Name;
                    return false;
                }

                int securityKeyLocationData = 0;
                // A null or zero key leaves the location at 0.
                if (v8LiftData.SecurityKey != null && v8LiftData.SecurityKey > 0)
                {
                    int v8SecurityKeyNo = v8LiftData.SecurityKey.Value;
                    if (v8SecurityKeyNo <= 32)
                    {
                        securityKeyLocationData = 16777216 + v8SecurityKeyNo;
                    }
                    else
                    {
                        // Keys above 32 are packed 32 per DGP. For key 70: nm = 37, dgp = 2,
                        // location = 67108864 + 131072 + 5 + 1.
                        int nm = v8SecurityKeyNo - 32 - 1;
                        int dgp = nm / 32 + 1;
                        securityKeyLocationData = 67108864 + (dgp << 16) + (nm % 32) + 1;
                        data.assignedDgps.Add(dgp);
                    }
                }

                var liftGroupedData = new NacLiftGroupedData
                {
                    AccessOptionsData = new NacDoorAccessOptionsData
                    {
                        AccessTime = Convert4DCTime(v8LiftData.AccessTime),
                        ExtendedAccessTime = Convert4DCTime(v8LiftData.ExtendedAccessTime),
                    },
                    GeneralOptionsData = new NacLiftGeneralData
                    {
                        SecurityGroup = (ushort)(v8LiftData.SecurityGroup ?? 0),
                        SecurityKeyLocation = new NacMappingData(securityKeyLocationData),
                        LiftFlags = v8LiftData.LiftFlags,
                    },
                    HLLOptionsData = new NacLiftHLLOptionsData
                    {
                        LiftBank = v8LiftData.LiftBank ?? 0,
                        LiftCar = v8LiftData.LiftCar ?? 0,
                        TotalFloors = v8LiftData.TotalFloors,
                        LiftFlags = v8LiftData.LiftFlags,
                        LandingFloors = v8LiftData.LandingFloors,
                    }
                };

                // Same object as v8Lift, not a copy, so v8Lift itself now carries the NACLift type
                // and the rebuilt DeviceUid.
                var nacLiftDoor = v8Lift;
                nacLiftDoor.Type = DeviceType.NACLift;
                // ParentId is non-null here because the query matched it against
                // umsDevice.ParentId.
                nacLiftDoor.DeviceUid = UidHelper.BuildDeviceUid(nacLiftDoor.Type, (int)nacLiftDoor.ParentId!, (int)nacLiftDoor.Address);
                await UpdateSubDeviceConfigAsync(nacLiftDoor, JsonSerializer.Serialize(liftGroupedData));

                // ==================== FLOOR MAPPINGS ====================
                if (v8LiftData.StartFloor == null || v8LiftData.LastFloor == null || v8LiftData.StartingInput == null || v8LiftData.StartingRelay == null)
                {
                    // The lift header above is already saved; continue also skips
                    // CreateReadersForSlotAsync for this lift.
                    _warnings.Add("Lift " + v8Lift.Name + " missing floor/relay/input data, skipping floor mappings");
                    continue;
                }

                // Floor inputs
                for (int floor = (int)v8LiftData.StartFloor; floor <= v8LiftData.LastFloor; floor++)
                {
                    // Inputs run consecutively from StartingInput, one per floor. For
                    // StartingInput 30, StartFloor 1 and floor 5, the input is 34: above 32, so
                    // num = 1, DGP 1 on bus 2, device number 2.
                    int floorInputNo = v8LiftData.StartingInput.Value + (floor - v8LiftData.StartFloor.Value);
                    byte busAddress;
                    byte? subAddress;
                    int deviceNoData;
                    if (floorInputNo > 32)
                    {
                        int num = floorInputNo - 32 - 1;
                        int dgpAddress = num / 32 + 1;
                        busAddress = 2;
                        subAddress = (byte)dgpAddress;
                        deviceNoData = num % 32 + 1;
                        data.assignedDgps.Add(dgpAddress);
                    }
                    else
                    {
                        // Inputs 1 to 32 map directly on bus 1 with sub-address 0.
                        busAddress = 1;
                        subAddress = 0;
                        deviceNoData = floorInputNo;
                    }

                    // One input sub-device per floor, indexed by the floor number.
                    NacSubDevice nf = CreateNacSubDevice(nacLiftDoor, DeviceType.NACLiftFloorInput, floor);
                    await AddSubDeviceConfigAsync(nf, JsonSerializer.Serialize(new NacLiftFloorInputMappingData
                    {
                        MappedInput = new NacMappingData
                        {
                            BusAddress = busAddress,
                            SubAddress = subAddress,
                            DeviceNumber = (ushort)deviceNoData
                        }
                    }));
                }

                // Floor relays
                for (int floor = (int)v8LiftData.StartFloor; floor <= v8LiftData.LastFloor; floor++)
                {
                    // Relays follow the same per-floor numbering from StartingRelay, but stay on
                    // bus 1 up to 512 and pack 16 per DGP. For relay 530: num = 17, DGP 2, device
                    // number 2.
                    int floorRelayNo = v8LiftData.StartingRelay.Value + (floor - v8LiftData.StartFloor.Value);
                    byte busAddress;
                    byte? subAddress;
                    int deviceNoData;
                    if (floorRelayNo > 512)
                    {
                        int num = floorRelayNo - 512 - 1;
                        int dgpAddress = num / 16 + 1;
                        busAddress = 2;
                        subAddress = (byte)dgpAddress;
                        deviceNoData = num % 16 + 1;
                        data.assignedDgps.Add(dgpAddress);
                    }
                    else
                    {
                        busAddress = 1;
                        subAddress = 0;
                        deviceNoData = floorRelayNo;
                    }

                    // One output sub-device per floor, alongside the input created for the same
                    // floor.
                    NacSubDevice nf = CreateNacSubDevice(nacLiftDoor, DeviceType.NACLiftFloorOutput, floor);
                    await AddSubDeviceConfigAsync(nf, JsonSerializer.Serialize(new NacLiftFloorOutputMappingData
                    {
                        MappedOutput = new NacMappingData
                        {
                            BusAddress = busAddress,
                            SubAddress = subAddress,
                            DeviceNumber = (ushort)deviceNoData
                        }
                    }));
                }

                // ==================== READERS + MAPPINGS ====================
                int liftDeviceNumber = UidHelper.GetDeviceNumber(v8Lift.DeviceUid);
                // The lift's device number is read from the UID rebuilt above. For startDoorNo 5,
                // a lift number of 7 and nacStartGroup 9, this gives child address 11 and reader
                // sub-address 3.
                int nacChildAddress = nacStartGroup + (liftDeviceNumber - startDoorNo);
                byte readerSubDeviceAddress = (byte)(liftDeviceNumber - startDoorNo + 1);

                await CreateReadersForSlotAsync(umsDevice, nacLift, data, liftDeviceNumber,
                    readerSubDeviceAddress, nacChildAddress, targetType);
            }

            // ==================== BUILD & SAVE NAC CONFIG ====================
            data.nacConfig.NacAssignedDgps.Clear();

            // NacAssignedDgps was cleared just above, so it holds only the DGPs collected in this
            // run. Addresses 1 and 2 become DWI only when the target is NAC1; every other address
            // is a StandardDGP.
            foreach (int assignedUniqueGroup in data.assignedDgps)
            {
                DgpModel dgpModel = (assignedUniqueGroup == 1 || assignedUniqueGroup == 2) && targetType == ConvertDeviceType.NAC1
                    ? DgpModel.DWI : DgpModel.StandardDGP;

                data.nacConfig.NacAssignedDgps.Add(new NacAssignedDgpDto
                {
                    Address = assignedUniqueGroup,
                    Name = (dgpModel == DgpModel.DWI ? "DWI " : "StdDGP ") + assignedUniqueGroup,
                    DeviceModel = (ushort)dgpModel,
                    Options = 1,
                });
            }

            // Runs after the DGP list is rebuilt, on the same conversion data.
            BuildNacAssignedRases(data);

            // SAVE
            await UpdateSubDeviceConfigAsync(nacLift, JsonSerializer.Serialize(data.nacConfig));
            // The NAC config is first written as the NAC lift's sub-device config, then passed
            // with the current user's id to SaveNacConfigDataAsync.
            await SaveNacConfigDataAsync(nacLift, data.nacConfig, userId);

            return true;
        }
    }
}
