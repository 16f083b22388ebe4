using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Timing;
using Abp.UI;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Holidays, AppPermissions.Pages_Controllers)]
    public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        private readonly ILogger<WmsHolidaysAppService> _logger;
        private readonly IWmsDevicesAppService _devicesAppService;
        private readonly IRepository<Site> _siteRepository;
        private readonly IRepository<TimezoneHolidayLink> _tzLinkRepository;
        private List<SendConfigMsg> _configMsgs;
        private string _globalHolidayUid;
        private List<SendConfigMsg> _configHolidays;
        private bool _unableToAssignToControllers;
        private int _holidayId;
        public WmsHolidaysAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IServicePermissionManager servicePermissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            ILogger<WmsHolidaysAppService> logger,
            IListAppService listAppService,
            IWmsDevicesAppService devicesAppService,
            IRepository<CustomMap> customMapRepository,
            IRepository<Site> siteRepository,
            IServiceResourceManager serviceResourceManager,
            IWmsRegionsAppService regionsAppService,
            IRepository<TimezoneHolidayLink> tzLinkRepository)
            : base(listAppService, deviceRepository, customMapRepository, siteRepository, tzLinkRepository, logger, DeviceType.Holidays)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _servicePermissionManager = servicePermissionManager;
            _logger = logger;
            _devicesAppService = devicesAppService;
            _siteRepository = siteRepository;
            _tzLinkRepository = tzLinkRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _serviceResourceManager = serviceResourceManager;
            _regionsAppService = regionsAppService;
        }

        [AbpAuthorize(AppPermissions.Pages_Holidays)]
        public async Task<CreateOrEditHolidayDto> GetHolidayForEdit(EntityDto input)
        {
            var holidayDbConfig = await GetDeviceConfig(input.Id);
            if (holidayDbConfig is not null && !string.IsNullOrEmpty(holidayDbConfig.ConfigData))
            {
                var holidayData = JsonSerializer.Deserialize<HolidayData>(holidayDbConfig.ConfigData);

                var holidayReadData = new CreateOrEditHolidayDto()
                {
                    Id = holidayDbConfig.Id,
                    Name = holidayDbConfig.Name,
                    RegionId = holidayDbConfig.RegionId,
                    HolidayTypes = holidayData.HolidayTypes,
                    HolidayFlags = holidayData.Flags
                };

                var acceptDateTimeFormat = $"{holidayData.StartYear + 2000}/{holidayData.StartMonth}/{holidayData.StartDay}T10:00:00-5:00";
                if (DateTime.TryParse(acceptDateTimeFormat, out _))

                {
                    holidayReadData.StartDate = new DateTime(holidayData.StartYear + 2000, (int)holidayData.StartMonth, (int)holidayData.StartDay, 0, 0, 0, DateTimeKind.Unspecified);
                }
                else
                {
                    holidayReadData.StartDate = new DateTime(2000, 1, 1);
                }

                if (holidayData.EndDay + holidayData.EndMonth + holidayData.EndYear != 0)
                {
                    var acceptEndDatetTimeFormat = $"{holidayData.EndYear + 2000}/{holidayData.EndMonth}/{holidayData.EndDay}T10:00:00-5:00";
                    if (DateTime.TryParse(acceptEndDatetTimeFormat, out _))

                    {
                        holidayReadData.EndDate = new DateTime(holidayData.EndYear + 2000, (int)holidayData.EndMonth, (int)holidayData.EndDay, 0, 0, 0, DateTimeKind.Unspecified); ;
                    }
                    else
                    {
                        holidayReadData.EndDate = null;
                    }
                }

                return holidayReadData;
            }
            return null;
        }

        public async Task<ApiResponse> CreateOrEdit(CreateOrEditHolidayDto input)
        {
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);

                _userId = (int)GetCurrentUser().Id;
                var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
                _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
                await RaiseDbActionEventAsync(DeviceType.Holidays, ServiceCore.Shared.DbActionType.Added, input.Id.Value, input.Name, _operatorRegionId);
                if (input.PanelId.HasValue)
                {
                    if (input.PanelId.Value != 0)
                    {
                        var controllerHolidaysDto = await GetControllerHolidays(new EntityDto { Id = input.PanelId.Value });
                        var controllerHolidayIds = new List<int>();
                        foreach (var item in controllerHolidaysDto.Devices)
                        {
                            controllerHolidayIds.Add(item.Id);
                        }
                        controllerHolidayIds.Add(input.Id.Value);
                        var controllerHolidays = new ControllerHolidaysForEditDto
                        {
                            ControllerId = input.PanelId.Value,
                            Devices = controllerHolidayIds,
                            Address = input.Address,
                            DbActionType = DbActionType.Added,
                            RegionIdInAuditLog = _operatorRegionId,
                        };
                        await CreateOrUpdateControllerHolidays(controllerHolidays);
                    }
                }
            }

            return new ApiResponse
            {
                StatusCode = _unableToAssignToControllers ? StatusCode.PartialFault : StatusCode.Success,
                ReturnValue = input.Id.Value,
                Message = _unableToAssignToControllers ? "UnableToAssignToControllers" : null
            };
        }


        [AbpAuthorize(AppPermissions.Pages_Holidays_Edit)]
        private async Task Update(CreateOrEditHolidayDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Holidays_Edit);

            var holiday = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);
            if (holiday != null)
            {
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(_globalHolidayUid))
                        {
                            await CardHolderServiceClient.UpdateMellalioConfigRequestAsync(_globalHolidayUid, ConfigCommand.Update);
                        }
                        await SendAuditLog();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Post-commit holiday update failed");
                    }
                };

                _globalHolidayUid = UidHelper.BuildDeviceUid(DeviceType.GlobalHoliday, 0, input.Id.Value);
                _userId = (int)GetCurrentUser().Id;
                var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
                _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = _userId,
                    DeviceName = input.Name,
                    EventUid = _globalHolidayUid,
                    DeviceType = DeviceType.Holidays,
                    DbActionType = DbActionType.Modified,
                    RegionId = _operatorRegionId,
                    ChangeLogs = new List<ChangeLog>(),
                };
                if (input.PanelId.HasValue)
                {
                    if (input.PanelId.Value != 0)
                    {
                        _umsAuditInfo.ControllerId = input.PanelId.Value;
                    }
                }
                AddDeviceNameChangeLog(input.Name, holiday);
                AuditHelper.AddRegionChangeLog(input.RegionId, holiday.RegionId, _umsAuditInfo);
                holiday.RegionId = input.RegionId;
                var config = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == holiday.Id);
                if (config == null)
                {
                    config = new DeviceConfig { DeviceId = holiday.Id, TenantId = holiday.TenantId };
                }
                else
                {
                    DoConfigDataChangeLogs(input, config);
                }
                config.ConfigData = ConvertDtoToHolidayData(input);
                await _deviceConfigRepository.InsertOrUpdateAsync(config);
            }
        }

        private DateTime? GetDate(int year, int month, int day)
        {
            DateTime? result = null;

            try
            {
                result = month + day > 0 ? new DateTime(year, month, day) : null;
            }
            catch
            {
            }

            return result;
        }

        private void DoConfigDataChangeLogs(CreateOrEditHolidayDto input, DeviceConfig deviceConfig)
        {
            if (deviceConfig == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                return;
            }

            var oldHolidayData = JsonSerializer.Deserialize<HolidayData>(deviceConfig.ConfigData);

            if (oldHolidayData == null)
            {
                return;
            }

            // holiday types
            if (input.HolidayTypes != oldHolidayData.HolidayTypes)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = "HolidayTypes",
                    Old = AuditHelper.ConvertHolidayTypesToString(oldHolidayData.HolidayTypes),
                    New = AuditHelper.ConvertHolidayTypesToString(input.HolidayTypes),
                });
            }

            // holiday flags
            if (input.HolidayFlags != oldHolidayData.Flags)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = "HolidayFlags",
                    Old = oldHolidayData.Flags > 0 ? "true" : "false",
                    New = input.HolidayFlags > 0 ? "true" : "false",
                });
            }

            // Start and End dates
            try
            {
                var oldStartDate = GetDate(oldHolidayData.StartYear + 2000, (int)oldHolidayData.StartMonth, (int)oldHolidayData.StartDay);
                if (!oldStartDate.HasValue)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "StartDate",
                        Old = "None",
                        New = input.StartDate.ToString().ApplyDateTimeFormat(true)
                    });
                }
                else if (input.StartDate.Date != oldStartDate.Value.Date)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "StartDate",
                        Old = oldStartDate.ToString().ApplyDateTimeFormat(true),
                        New = input.StartDate.ToString().ApplyDateTimeFormat(true),
                    });
                }

                var oldEndDate = GetDate(oldHolidayData.EndYear + 2000, (int)oldHolidayData.EndMonth, (int)oldHolidayData.EndDay);
                if (input.EndDate?.Date != oldEndDate?.Date)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "EndDate",
                        Old = oldEndDate == null ? "None" : oldEndDate.ToString().ApplyDateTimeFormat(true),
                        New = input.EndDate == null ? "None" : input.EndDate.ToString().ApplyDateTimeFormat(true),
                    });
                }
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException((int)ErrorCode.OperationFailed, ex.Message);
            }
        }

        private string ConvertDtoToHolidayData(CreateOrEditHolidayDto input)
        {
            input.StartDate = input.StartDate.ToUniversalTime();
            var data = new HolidayData()
            {
                HolidayTypes = input.HolidayTypes,
                Flags = input.HolidayFlags,
                StartDay = (byte)input.StartDate.Date.Day,
                StartMonth = (byte)input.StartDate.Date.Month,
                StartYear = (byte)(input.StartDate.Date.Year - 2000),
            };

            if (input.EndDate != null)
            {
                var endDate = input.EndDate.Value.ToUniversalTime();
                data.EndDay = (byte)endDate.Date.Day;
                data.EndMonth = (byte)endDate.Date.Month;
                data.EndYear = (byte)(endDate.Date.Year - 2000);
            }

            return JsonSerializer.Serialize(data);
        }

        [AbpAuthorize(AppPermissions.Pages_Holidays_Create)]
        private async Task Create(CreateOrEditHolidayDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Holidays_Create);
            _userId = (int)GetCurrentUser().Id;
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            var holiday = new Device
            {
                CreationTime = DateTime.Now,
                Type = DeviceType.Holidays,
                Name = input.Name,
                RegionId = input.RegionId ?? await GetOperatorSingleRegionId(regionIds),
                Address = input.Address
            };

            if (AbpSession.TenantId != null)
            {
                holiday.TenantId = AbpSession.TenantId;
            }

            var insertedId = await _deviceRepository.InsertAndGetIdAsync(holiday);
            input.Id = insertedId;

            var deviceConfig = new DeviceConfig
            {
                DeviceId = insertedId,
                TenantId = holiday.TenantId,
                ConfigData = ConvertDtoToHolidayData(input)
            };

            await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
            
            _unableToAssignToControllers = false;
            if (input.CopyEntityId > 0 && insertedId > 0)
            {
                await MirrorHoliday(input.CopyEntityId, insertedId);
            }

        }

#if false // repeat of Delete in WmsHolidaysAppService.DeleteAndUsage.cs (the copy built)
        [AbpAuthorize(AppPermissions.Pages_Holidays_Delete)]
        public Task<ApiResponse> Delete(EntityDto input)
            => DeleteDevice(input.Id, DeviceType.Holidays);
#endif

        private async Task<IQueryable<UmsDeviceConfigCommon>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            _deviceType = DeviceType.Holidays;
            return await GetAllQuery(input, false);
        }

        public async Task<PagedResultDto<HolidayForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var filteredDevices = await GetAllQuery(input);
            var pagedAndFilteredRecords = filteredDevices
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
                .PageBy(input);

            var totalCount = await filteredDevices.CountAsync();
            var holidays = await ConvertToHolidayViewForDto(pagedAndFilteredRecords);
            _userId = (int)GetCurrentUser().Id;
            var initCheck = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == DeviceMapType.LinksControllers && x.PrimaryId == _userId);
            if (initCheck != null)
            {
                if (initCheck.ItemId == (int)DeviceType.Holidays || initCheck.ItemId == 1003)
                {
                    foreach (var item in holidays)
                    {
                        var recordNo = await _tzLinkRepository.GetAll()
                            .Where(link => link.DeviceId == item.Id && link.ControllerId == initCheck.Number)
                            .Select(link => link.RecordNo)
                            .FirstOrDefaultAsync();
                        item.Address = recordNo > 0 ? recordNo : null;
                    }
                }
            }
            return new PagedResultDto<HolidayForViewDto>(
                totalCount,
                holidays
            );
        }
    }
}
