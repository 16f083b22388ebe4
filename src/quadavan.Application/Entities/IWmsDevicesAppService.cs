/*
 * Declares the application service for devices. It covers paged listings (general, for control,
 * favourites and per region) with matching select-all counts, edit loads and saves, and stepping
 * to the next or previous device. It also handles imports, controller configuration, device
 * numbering, holiday types, time zones, asset details, conversions between device types and
 * licence information.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities;

public interface IWmsDevicesAppService 
{
    Task<PagedResultDto<DeviceDto>> GetAll(GetWmsDevicesInput input);

    /// <summary>
    /// The control and favourites listings share one input type and return DeviceControlDto pages
    /// instead of DeviceDto pages.
    /// </summary>
    Task<PagedResultDto<DeviceControlDto>> GetDevicesForControl(GetWmsDevicesForControlInput input);
    Task<PagedResultDto<DeviceControlDto>> GetFavouritesForControl(GetWmsDevicesForControlInput input);

    Task<int> SelectAll(GetWmsDevicesInput input);

   /// <summary>
   /// Region listing and its select-all use GetAllWmsCommonsInput rather than GetWmsDevicesInput.
   /// </summary>
   Task<PagedResultDto<DeviceDto>> GetAllDevicesForRegion(GetAllWmsCommonsInput input);

   Task<int> SelectAllForRegion(GetAllWmsCommonsInput input);

   Task DeleteSelectedItems();

   Task Delete(EntityDto input);

   Task<CreateOrEditDeviceDtoOutput> GetDeviceForEdit(EntityDto input);

   /// <summary>
   /// Takes the current id and the same filter as GetAll, and returns an int;
   /// GetPreviousDeviceForEdit has the same shape.
   /// </summary>
   Task<int> GetNextDeviceForEdit(int currentId, GetWmsDevicesInput input);

   Task<int> GetPreviousDeviceForEdit(int currentId, GetWmsDevicesInput input);

   /// <summary>
   /// Returns a DeviceResultDto, unlike the int that CreateOrEdit returns in the other services
   /// here.
   /// </summary>
   Task<DeviceResultDto> CreateOrEdit(CreateOrEditDeviceDto input);

   /// <summary>
   /// Reports its outcome as a bool.
   /// </summary>
   Task<bool> ImportDevices(ImportDevicesMsg importDevicesDto);
   
   /// <summary>
   /// Controller configuration loads into the same CreateOrEditDeviceDtoOutput type that
   /// GetDeviceForEdit returns, and is saved through a separate DTO.
   /// </summary>
   Task<CreateOrEditDeviceDtoOutput> GetControllerConfigForEdit(GetConfigForEditInput input);
   
   Task CreateOrEditControllerConfig(CreateOrEditControllerConfigDto input);
   
   /// <summary>
   /// Depends on both the controller and the DeviceType, so each type has its own numbering per
   /// controller.
   /// </summary>
   Task<int> GetNextAvailableDeviceNumber(int controllerId, DeviceType deviceType);

   Task ModifyDeviceInfo(ModifyDeviceInfoDto updateDeviceInfoDto);
   
   Task UpdateHolidayTypes(UpdateHolidayTypesDto updateHolidayTypesDto);
   
   Task<IList<SupportTimeZoneDto>> GetSupportTimeZones();
   
   Task<DeviceAssetDto> GetDeviceAssetForEdit(EntityDto input);

   Task AddOrUpdateAssetDetails(DeviceAssetDto input);

   /// <summary>
   /// Both conversions take a device id and a target type or step, and return a MigrationDto.
   /// </summary>
   Task<MigrationDto> Convert4DC2NAC(int deviceId, ConvertDeviceType targetType);

   Task<MigrationDto> ConvertCh2Discovery(int deviceId, ConvertDeviceStep step);

   Task<DeviceLicenseInfoDto> GetDeviceLicenseInfo(EntityDto input);

}
