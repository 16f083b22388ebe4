/*
 * Data shapes for devices, favourites, controller enrolment, Nac door and lift configuration,
 * queue entries and holiday types. Favourites store filters: parent, site, region, device type and
 * type/event-code status pairs, the same filter fields the device query inputs carry. Device rows
 * come in an internal shape (DeviceDto, DeviceControlDto) and separate Api shapes that repeat the
 * fields rather than inheriting them. DeviceLicenseInfoDto is the only type with logic: its
 * constructor turns a packed license integer into name/value rows. Each Nac type extends a shared
 * data type with an Address, and the combined types group lists of them.
 */
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.DeviceControls;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Keyed by a DeviceType and a list of DeviceActionStoreType, unlike CreateOrEditFavouriteDto,
    /// which stores query filters instead.
    /// </summary>
    public class CreateOrEditFavouriteOldDto : EntityDto<int?>
    {
        /// <summary>
        /// Empty names and names over 100 characters fail validation; null passes because no
        /// Required attribute is set.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public DeviceType StoreType { get; set; }

        public int? SiteId { get; set; }

        public IList<DeviceActionStoreType> DeviceActionStoreTypes { get; set; }
    }

    /// <summary>
    /// The Id is nullable, so a request may come without one. The Filter fields hold the saved
    /// query, matching GetDevicesInput without its free-text Filter and paging.
    /// </summary>
    public class CreateOrEditFavouriteDto : EntityDto<int?>
    {
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        public DeviceType DeviceTypeFilter { get; set; }

        /// <summary>
        /// Each entry pairs a DeviceType with an EventCode, so one favourite can filter on several
        /// type/status combinations at once.
        /// </summary>
        public IList<StatusFilter> StatusFilters { get; set; }

        public int? RegionId { get; set; }
    }

    /// <summary>
    /// Same filter fields as CreateOrEditFavouriteDto but without Name or RegionId, plus a list of
    /// ActionItems.
    /// </summary>
    public class FavouriteConfigDto
    {
        public int? ParentIdFilter { get; set; }
        public int? SiteIdFilter { get; set; }
        public int? RegionIdFilter { get; set; }
        public DeviceType DeviceTypeFilter { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
        public IList<ActionItem> ActionItems { get; set; }
    }

    public class DeviceDto : EntityDto
    {
        public int? ParentId { get; set; }

        public DeviceType Type { get; set; }

        public int? Model { get; set; }

        public string Identity { get; set; }

        public string DeviceUid { get; set; }

        public int? Address { get; set; }

        public int? ParentAddress { get; set; }

        public string Name { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public string SiteName { get; set; }

        public bool? Enabled { get; set; }

        public bool ReadOnly { get; set; }

        public string TypeText { get; set; }

        public bool HasSubDevice { get; set; }

        public bool Selected { get; set; }

        public string ExtraInfo { get; set; }

        /// <summary>
        /// Holds the pin as text; ApiDeviceDto carries only a HasPin flag in its place.
        /// </summary>
        public string PinCode { get; set; }

        public string ControllerName { get; set; }
    }

    public class MatchedControllerDto
    {
        public DeviceDto Device { get; set; }

        public bool ControllerMatched { get; set; }

        public IList<DeviceType> Types { get; set; }

        public int MatchedDeviceCount { get; set; }
    }

    public class DeviceResultDto : EntityDto
    {
        public string DeviceUid { get; set; }
    }

    /// <summary>
    /// Inherits every DeviceDto field and adds the parent's name, status texts, the supported
    /// commands and the selected one.
    /// </summary>
    public class DeviceControlDto : DeviceDto
    {
        public string ParentName { get; set; }

        public IList<string> Statuses { get; set; }

        public IList<SupportCommandInfo> SupportCommands { get; set; }

        public CommandAction SelectedCommand { get; set; }
    }

    /// <summary>
    /// Repeats DeviceDto's fields instead of inheriting them, so a field added to DeviceDto does
    /// not appear here; it swaps PinCode for HasPin.
    /// </summary>
    public class ApiDeviceDto : EntityDto
    {
        public int? ParentId { get; set; }

        public DeviceType Type { get; set; }

        public int? Model { get; set; }

        public string Identity { get; set; }

        public string DeviceUid { get; set; }

        public int? Address { get; set; }

        public int? ParentAddress { get; set; }

        public string Name { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public string SiteName { get; set; }

        public bool? Enabled { get; set; }

        public bool ReadOnly { get; set; }

        public string TypeText { get; set; }

        public bool HasSubDevice { get; set; }

        public bool Selected { get; set; }

        public string ExtraInfo { get; set; }

        public bool HasPin { get; set; }
        public string ControllerName { get; set; }
    }

    /// <summary>
    /// Standalone like ApiDeviceDto. It lacks ReadOnly, HasSubDevice and ControllerName, and uses
    /// ApiSupportCommandInfo and ApiCommandAction where DeviceControlDto uses SupportCommandInfo
    /// and CommandAction.
    /// </summary>
    public class ApiDeviceControlDto : EntityDto
    {
        public int? ParentId { get; set; }

        public DeviceType Type { get; set; }

        public int? Model { get; set; }

        public string Identity { get; set; }

        public string DeviceUid { get; set; }

        public int? Address { get; set; }

        public int? ParentAddress { get; set; }

        public string Name { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public string SiteName { get; set; }

        public bool? Enabled { get; set; }

        public string TypeText { get; set; }

        public bool Selected { get; set; }

        public string ParentName { get; set; }

        public IList<string> Statuses { get; set; }

        public IList<ApiSupportCommandInfo> SupportCommands { get; set; }

        public ApiCommandAction SelectedCommand { get; set; }

        public string ExtraInfo { get; set; }
    }

    public class DeviceLicenseInfoDto : EntityDto<int?>
    {
        /// <summary>
        /// The initializer creates the list before the constructor body runs, which is what lets
        /// the constructor Add to it; the setter can still replace it afterwards.
        /// </summary>
        public IList<Tuple<string, string>> Properties { get; set; } = new List<Tuple<string, string>>();

        /// <summary>
        /// Decodes licenseStatus bit field by bit field: bit 0 gives the door count, bits 8 to 15
        /// the user limit and bits 16 to 23 the mode, added as rows in that order after the
        /// identity row. Example: 0x00020101 gives Doors "8", Users "65535" and Mode "NAC Extended
        /// 4 door".
        /// </summary>
        public DeviceLicenseInfoDto(int licenseStatus, string identity)
        {
            // A null or empty identity becomes "", so this row's value is never null.
            Properties.Add(new Tuple<string, string>("UltraSync SID", string.IsNullOrEmpty(identity) ? "" : identity));
            // Only the lowest bit is tested: any odd licenseStatus reports "8", any even one "4".
            Properties.Add(new Tuple<string, string>("Doors", (licenseStatus & 0x01) > 0 ? "8" : "4"));
            // Shifting right by 8 and masking with 0xFF keeps just bits 8 to 15, giving 0 to 255;
            // for 0x0201 the result is 2.
            var users = (licenseStatus >> 8) & 0xFF;
            switch (users)
            {
                case 0:
                    Properties.Add(new Tuple<string, string>("Users", "2000"));
                    break;
                case 1:
                    Properties.Add(new Tuple<string, string>("Users", "65535"));
                    break;
                case 2:
                    Properties.Add(new Tuple<string, string>("Users", "250000"));
                    break;

                // Any user byte from 3 to 255 reports "0".
                default:
                    Properties.Add(new Tuple<string, string>("Users", "0"));
                    break;
            }

            // The mask clears the sign-extended bits, so even a negative licenseStatus yields a
            // mode from 0 to 255.
            var mode = (licenseStatus >> 16) & 0xFF;
            // There is no default case, so a mode byte above 7 adds no Mode row and Properties
            // ends with three entries.
            switch (mode)
            {
                case 0:
                    Properties.Add(new Tuple<string, string>("Mode", "None"));
                    break;
                case 1:
                    Properties.Add(new Tuple<string, string>("Mode", "NAC Classic Mode 4 door"));
                    break;
                case 2:
                    Properties.Add(new Tuple<string, string>("Mode", "NAC Extended 4 door"));
                    break;
                case 3:
                    Properties.Add(new Tuple<string, string>("Mode", "Direct Mode"));
                    break;
                case 4:
                    Properties.Add(new Tuple<string, string>("Mode", "NAC Classic Mode 8 door"));
                    break;
                case 5:
                    Properties.Add(new Tuple<string, string>("Mode", "NAC Extended 8 door"));
                    break;
                case 6:
                    Properties.Add(new Tuple<string, string>("Mode", "NAC Classic Mode 2 door"));
                    break;
                case 7:
                    Properties.Add(new Tuple<string, string>("Mode", "NAC Extended 2 door"));
                    break;
            }
        }
    }

    /// <summary>
    /// SiteId, RegionId and ControllerId are nullable and may be absent, while CredentialTypeId is
    /// a plain int that reads 0 when not supplied.
    /// </summary>
    public class EnrolControllerDto
    {
        public string EncryptionKey { get; set; }

        public int? SiteId { get; set; }

        public int? RegionId { get; set; }

        public int? ControllerId { get; set; }

        public int CredentialTypeId { get; set; }


    }

    /// <summary>
    /// Max maps each DeviceType to a count for one PanelModel; ModelSupportLimitsJson wraps a list
    /// of these.
    /// </summary>
    public class ModelSupportLimitsDto
    {
        public PanelModel PanelModel { get; set; }

        public Dictionary<DeviceType, int> Max { get; set; }
    }

    public class ModelSupportLimitsJson
    {
        public IList<ModelSupportLimitsDto> ModelList { get; set; }
    }

    public class FavouriteForViewOldDto : EntityDto
    {
        public string Name { get; set; }
        public int? SiteId { get; set; }

        public IList<DeviceActionStoreType> DeviceActionTypes { get; set; }
    }

    public class DeviceActionDto
    {
        public IList<DeviceActionType> DeviceActionTypes { get; set; }
    }

    public class FavouriteForViewDto : EntityDto
    {
        public string Name { get; set; }

        public int? ParentId { get; set; }

        public int? SiteId { get; set; }

        public string SiteName { get; set; }

        public int? RegionId { get; set; }

        public string RegionName { get; set; }

        public DeviceType DeviceType { get; set; }

        public IList<StatusFilter> StatusFilters { get; set; }
    }

    /// <summary>
    /// DeviceTypeFilter is an int here, while the other device inputs use the DeviceType enum.
    /// </summary>
    public class GetAllDevicesForExcelInput
    {
        public string Filter { get; set; }

        public int? ParentIdFilter { get; set; }

        public int DeviceTypeFilter { get; set; }

        public string NameFilter { get; set; }

    }

    /// <summary>
    /// The element type of every StatusFilters list in this file.
    /// </summary>
    public class StatusFilter
    {
        public DeviceType DeviceType { get; set; }
        public EventCode EventCode { get; set; }
    }

    /// <summary>
    /// Inherits SkipCount, MaxResultCount and Sorting from the ABP base, so this input pages and
    /// sorts as well as filters.
    /// </summary>
    public class GetDevicesInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        public DeviceType DeviceTypeFilter { get; set; }

        public IList<StatusFilter> StatusFilters { get; set; }
    }

    /// <summary>
    /// Shared base for the Wms and Lordavo inputs. It leaves DeviceTypeFilter to the subclasses,
    /// because each types it with a different enum.
    /// </summary>
    public class GetWmsDevicesInputBase : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        public bool OnlySelected { get; set; }

        public IList<StatusFilter> StatusFilters { get; set; }
    }

    public class GetWmsDevicesInput : GetWmsDevicesInputBase
    {
        public DeviceType DeviceTypeFilter { get; set; }
    }

    public class GetWmsDevicesForControlInput : GetWmsDevicesInput
    {
        public string DeviceUID { get; set; }
    }

    /// <summary>
    /// DeviceTypeFilter here is a ThirtPartyDeviceType, so despite the shared name it is not the
    /// DeviceType member of GetWmsDevicesInput.
    /// </summary>
    public class GetLordavoDevicesInput : GetWmsDevicesInputBase
    {
        public ThirtPartyDeviceType DeviceTypeFilter { get; set; }
    }

    public class GetControllersInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        /// <summary>
        /// A list, so one query can cover several controller types.
        /// </summary>
        public IList<DeviceType> DeviceTypesFilter { get; set; }

        public IList<StatusFilter> StatusFilters { get; set; }
    }

    public class UsageInfo
    {
        public string FormName { get; set; }

        public string FieldName { get; set; }

        public int Address { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Pairs the edited device with a list of UsageInfo entries, each naming a form, field and
    /// address.
    /// </summary>
    public class CreateOrEditDeviceDtoOutput
    {
        public CreateOrEditDeviceDto Device { get; set; }

        public IList<UsageInfo> UsageInfos { get; set; }
    }

    public class GetConfigForEditInput : EntityDto
    {
        public DeviceType DeviceType { get; set; }
    }

    public class GetDeviceForViewDto
    {
        public DeviceDto Device { get; set; }
    }

    public class MigrationDto
    {
        /// <summary>
        /// Only DeviceId and Result are set here, so Error and Warnings stay null until assigned
        /// and readers must allow for that.
        /// </summary>
        public MigrationDto(int deviceId)
		{
            DeviceId = deviceId;
            Result = false;

		}

        public int DeviceId { get; set; }

        public string Error { get; set; }

        public bool Result { get; set; }

        public List<string> Warnings { get; set; }
    }

    public class ModifyDeviceInfoDto
    {
        public int DeviceId { get; set; }
        public string Name { get; set; }
        public virtual IList<ModifyRegionDto> ModifyRegionDtos { get; set; }
    }

    #region Door/Lift

    /// <summary>
    /// The Nac*Dto types each add an Address, and some a Name, to the data type they extend; the
    /// combined types below group them into lists.
    /// </summary>
    public class NacInputMappingDto : NacInputMappingData
    {
        public int Address { get; set; }
    }
    public class NacOutputMappingDto : NacOutputMappingData
	{
       public int Address { get; set; }
    }

    public class NacAssignedRasDto : NacAssignedRasData
    {
        public int Address { get; set; }

        public string Name { get; set; }
    }
    /// <summary>
    /// Extends NacAssignedRasData like NacAssignedRasDto, and adds DgpOptions.
    /// </summary>
    public class NacAssignedDgpDto : NacAssignedRasData
    {
        public int Address { get; set; }

        public string Name { get; set; }

        public DgpOptionsData DgpOptions { get; set; }
    }

    public class NacRegionDto : NacRegionData
    {
        public int Address { get; set; }
    }
    public class NacAlarmControlLevelDto: NacAlarmControlLevelData
    {
        public int Address { get; set; }

        public string Name { get; set; }
    }

    public class NacLiftControlLevelDto : NacLiftControlLevelData
    {
        public int Address { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Adds the input, output, Ras, Dgp, region, alarm-level and lift-level lists on top of the
    /// NacGroupedData fields.
    /// </summary>
    public class NacConfigCombinedDto: NacGroupedData
	{
        public IList<NacInputMappingDto> NacInputMappings { get; set; }

        public IList<NacOutputMappingDto> NacOutputMappings { get; set; }

        public IList<NacAssignedRasDto> NacAssignedRases { get; set; }

        public IList<NacAssignedDgpDto> NacAssignedDgps { get; set; }

        public IList<NacRegionDto> NacRegions { get; set; }

        public IList<NacAlarmControlLevelDto> NacAlarmControlLevels { get; set; }

        public IList<NacLiftControlLevelDto> NacLiftControlLevels { get; set; }
    }

    public class NacDoorLiftReaderDto : NacDoorLiftReaderData
    {
        public int Address { get; set; }
        public string Name { get; set; }
    }

    public class NacLiftMappedInputsDto : NacLiftFloorInputMappingData
    {
        public int Address { get; set; }
    }

    public class NacLiftMappedOutputsDto : NacLiftFloorOutputMappingData
    {
        public int Address { get; set; }
    }

    public class NacDoorCombinedDto : NacDoorGroupedData
    {
        /// <summary>
        /// Uses the same reader type, NacDoorLiftReaderDto, as NacLiftCombinedDto.
        /// </summary>
        public IList<NacDoorLiftReaderDto> Readers { get; set; }
    }

    public class NacLiftCombinedDto : NacLiftGroupedData
    {
        public IList<NacDoorLiftReaderDto> Readers { get; set; }

        public IList<NacLiftMappedInputsDto> MappedInputs { get; set; }

        public IList<NacLiftMappedOutputsDto> MappedOutputs { get; set; }
    }

    #endregion Door/Lift

    #region Epro Queue

    public class QueueEntryDto
    {
        public int Id { get; set; }

        public int ControllerId { get; set; }

        public string QueueCommand { get; set; }

        public string DeviceInfo { get; set; }

        public string DeviceUid { get; set; }

        public QueueRequestType RequestType { get; set; }
    }

    /// <summary>
    /// The entry numbers come with a single ControllerId, so one request covers entries of one
    /// controller only.
    /// </summary>
    public class DeleteQueueEntriesDto
    {
        public int ControllerId { get; set; }

        public IList<int> QueueEntries { get; set; }
    }


    #endregion Epro Queue

    #region Holiday

    public class HolidayTypeDto
    {
        public int? DeviceId { get; set; }

        public int Address { get; set; }

        public string Name { get; set; }
    }

    public class UpdateHolidayTypesDto
    {
        public virtual IList<HolidayTypeDto> HolidayTypeDtos { get; set; }
    }

    #endregion Holiday
}
