/*
 * Lists devices as sorted pages, selects all matching devices, and overrides base-class hooks that
 * count and list device ids. All of these build on the shared GetDevicesQuery, varying the filter
 * input and two boolean flags. The paged listing fills controller status only for the rows it
 * returns, while the id hook returns at most 5000 ids from the sorted set. Plain field holders
 * keep reader, door and per-conversion state. Two checks look for a free record number within a
 * range for a controller and device type, and one of them skips a fixed block.
 */
namespace quadavan.Entities
{
    using Abp.Application.Services.Dto;
    using Abp.Domain.Repositories;
    using Abp.Extensions;
    using Abp.Linq.Extensions;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.EntityFrameworkCore;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Threading.Tasks;
    using quadavan.Authorization.Users;
    using quadavan.Core;
    using quadavan.EntityFrameworkCore;
    using quadavan.Entities.Dtos;
    using quadavan.ServiceCore;
    using quadavan.ServiceCore.Shared;
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        [HttpPost]
        public async Task<PagedResultDto<DeviceDto>> GetAllDevicesForRegion(GetAllWmsCommonsInput param)
        {
            // Copies only the filter, paging, sorting and selection fields into the device input,
            // so DeviceTypeFilter keeps its default value.
            var input = new GetWmsDevicesInput
            {
                Filter = param.Filter,
                MaxResultCount = param.MaxResultCount,
                SkipCount = param.SkipCount,
                Sorting = param.Sorting,
                OnlySelected = param.OnlySelected
            };
            // The true is passed in the position that GetAllQueryCount fills from
            // excludeReportTemplates.
            var query = await GetDevicesQuery(input, true, false);
            var sortedQuery = query.OrderBy(BuildDeviceSorting(input.Sorting));
            var pagedQuery = sortedQuery.PageBy(input);
            // Counts the unpaged query, so the total covers every match and not only the current
            // page.
            var totalCount = query.Count();

            var output = pagedQuery.ToList();
            // Runs on the materialised page, so controller status is looked up only for the rows
            // being returned.
            await PopulateControllerStatus(output);

            return new PagedResultDto<DeviceDto>(totalCount, output);
        }
        public Task<int> SelectAllForRegion(GetAllWmsCommonsInput input)
        {
            // Fixes the type filter to AllSmartDevice, and the second argument is true only when
            // the filter text is not blank.
            return UpdateSelectAll(new GetWmsDevicesInput
            {
                DeviceTypeFilter = DeviceType.AllSmartDevice,
                Filter = input.Filter,
                OnlySelected = input.OnlySelected
            }, !string.IsNullOrWhiteSpace(input.Filter));
        }

        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            // Expects a GetWmsDevicesInput, because the cast with as gives null for any other
            // type.
            var input = param as GetWmsDevicesInput;
            // Worked flags: AllSmartDevice gives (true, true), Lift gives (false, false) and any
            // other type gives (false, true).
            var excludeReportTemplates = input.DeviceTypeFilter == DeviceType.AllSmartDevice;
            var excludeLiftFloorNPanelFloor = input.DeviceTypeFilter != DeviceType.Lift;
            IQueryable<DeviceDto> query;
            if (input.DeviceTypeFilter == DeviceType.AllSmartDevice)
            {
                // For AllSmartDevice a fresh input with type Null replaces the caller's, so its
                // Filter and OnlySelected are not applied to the count.
                query = await GetDevicesQuery(new GetWmsDevicesInput { DeviceTypeFilter = DeviceType.Null }, excludeReportTemplates, excludeLiftFloorNPanelFloor);
            }
            else
            {
                query = await GetDevicesQuery(input, excludeReportTemplates, excludeLiftFloorNPanelFloor);
            }
            return await query.CountAsync();
        }

        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {

            var input = param as GetWmsDevicesInput;
            IQueryable<DeviceDto> query;
            if (input.DeviceTypeFilter == DeviceType.AllSmartDevice)
            {
                // This uses the same replacement as the count, but with flags (true, false) here,
                // and every other type uses (false, false) whatever its value.
                query = await GetDevicesQuery(new GetWmsDevicesInput { DeviceTypeFilter = DeviceType.Null }, true, false);
            }
            else
            {
                query = await GetDevicesQuery(input, false, false);
            }
            // Sorting is a Dynamic LINQ string taken from the original param even when the input
            // was replaced, with "name asc" used when it is empty.
            var sortedQuery = query.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            // Always takes the first 5000 rows, so any matches past that are not among the
            // returned ids.
            var pagedQuery = sortedQuery.PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 });
            return await pagedQuery.Select(x => x.Id).ToListAsync();
        }

        #region Delete Core Branch / Controller (Updated)

        #region Supporting Classes

        /// <summary>
        /// A mutable holder with public fields, and each instance gets its own 16-byte LED mapping
        /// array.
        /// </summary>
        private class ReaderInfo
        {
            public int _address;
            public bool _lcd;
            public bool _egress;
            public byte _ledOption;
            public byte _cardFormat;
            public byte[] _ledMapping = new byte[16];
        }
        /// <summary>
        /// A field-only door record, in which the nullable fields can hold no value, unlike the
        /// value-typed rest.
        /// </summary>
        private class DoorInfo
        {
            public byte _doorIndex;
            public string _doorUID;
            public int _lockRelay;
            public int _doorInput;
            public int _egressInput;
            public int _dotlRelay;
            public int _forcedRelay;
            public int _warningRelay;
            public int _faultRelay;
            public int _doorInput2;
            public byte _alarmOption;
            public byte _alarmControlOption;
            public byte? _authorisedRAS;       // nullable
            public byte _randomPercentage;
            public byte? _lowSecurityTzNo;      // nullable
            public byte? _overrideTzNo;         // nullable
            public ushort _accessTime;
            public ushort _longAccessTime;
            public byte _shuntType;
            public ushort _shuntTime;
            public byte _shuntOptions;
            public ushort _extendedShuntTime;
            public ushort _warningTime;
            public ushort _antiPassBackTime;
            public byte _antiPassBack;
            public ushort? _egressTimezone;     // nullable
            public byte _egressType;
            public byte _egressOptions;
            public byte? _nacInRegion;          // nullable
            public byte? _nacOutRegion;         // nullable
            public byte _ledOption;
            public byte _localInterlocks;
            public int _extInterlock1;
            public int _extInterlock2;
            public int _extInterlock3;
            public int _modeTime;
            public ushort _dualCustodyTime;
            public ushort _cardAndPinTime;
            public uint _accessOptions;
            public byte? _preferredCamera;      // nullable
        }

        private partial class ConversionData
        {
            /// <summary>
            /// Every container is created up front, so code that fills a ConversionData never finds
            /// a null member.
            /// </summary>
            public DeviceConfig deviceConfig = new DeviceConfig();
            public NacConfigCombinedDto nacConfig = new NacConfigCombinedDto()
            {
                OptionsData = new NacOptionsData(),
                CommonDgpOptions = new DgpData(),
                NacAssignedRases = new List<NacAssignedRasDto>(),
                NacAssignedDgps = new List<NacAssignedDgpDto>(),
                NacRegions = new List<NacRegionDto>()
            };
            public IList<DoorInfo> doors = new List<DoorInfo>();
            public List<ReaderInfo> readers = new List<ReaderInfo>();
            /// <summary>
            /// The hash sets drop duplicate ids, so each DGP or region number is kept only once.
            /// </summary>
            public HashSet<int> assignedDgps = new HashSet<int>();
            public HashSet<int> nacRegions = new HashSet<int>();
        }
        #endregion
        #region Delete Controller (V8Lift) Methods

        private async Task<bool> IsV8LiftDeviceRangeAvailableAsync(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            // Gathers record numbers from timezone links on this controller whose joined device
            // has the requested type.
            var usedDeviceNos = await (from link in _tzLinkRepository.GetAll()
                                       join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                       where link.ControllerId == controllerId && (int)dev.Type == (int)deviceType
                                       select link.RecordNo).ToListAsync();

            // The range is inclusive, so min 1 and max 4 gives 1..4, and with {1, 2} used the
            // first free number is 3. If max is less than min, the count is negative and
            // Enumerable.Range throws.
            var firstAvailableNo = Enumerable.Range(deviceRangeMin, deviceRangeMax - deviceRangeMin + 1)
                                             .Except(usedDeviceNos)
                                             .FirstOrDefault();

            // FirstOrDefault gives 0 when no number is free, so only a positive free number counts
            // as available.
            return firstAvailableNo > 0;
        }

        private async Task<bool> IsStandardDoorLiftDeviceRangeAvailableAsync(
            int controllerId,
            DeviceType deviceType,
            int deviceRangeMin,
            int deviceRangeMax)
        {
            var usedDeviceNos = await (from link in _tzLinkRepository.GetAll()
                                       join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                       where link.ControllerId == controllerId
                                             && (int)dev.Type == (int)deviceType
                                       select link.RecordNo)
                                      .ToListAsync();

            // exclude entire interface block
            var interfaceBlock = new HashSet<int>();
            // Removes record numbers 25 through 41 inclusive, which is 17 numbers, before looking
            // at used ones.
            for (int i = 25; i <= 41; i++)
                interfaceBlock.Add(i);

            // With range 20..45 and 20..24 already used, 25..41 are skipped as a block, so 42 is
            // returned and the check is true.
            var firstAvailableNo = Enumerable.Range(deviceRangeMin, deviceRangeMax - deviceRangeMin + 1)
                                             .Except(interfaceBlock)
                                             .Except(usedDeviceNos)
                                             .FirstOrDefault();

            return firstAvailableNo > 0;
        }
        #endregion

        #endregion
    }
}
