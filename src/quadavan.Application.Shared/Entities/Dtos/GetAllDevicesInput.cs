/*
 * Input shapes for device listings. The paged and sorted requests extend ABP's
 * PagedAndSortedResultRequestDto with free text and parent, site and region filters. StatusFilter
 * pairs a device type with an event code. The WMS base adds an only-selected flag; its subclass
 * adds device type, search, region, controller-type, keypad, address, holiday, timezone and master
 * filters, and a control variant adds one device UID. Other classes filter third-party devices and
 * controllers, describe where a device is referenced, and return an edited device together with
 * its usage and parent details.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class GetAllDevicesForExcelInput
    {
        public string Filter { get; set; }

        public int? ParentIdFilter { get; set; }
 
        /// <summary>
        /// This is a plain int, unlike the DeviceType enum the other inputs use, so it is 0 when it
        /// is not sent.
        /// </summary>
        public int DeviceTypeFilter { get; set; }

        public string NameFilter { get; set; }

    }

    /// <summary>
    /// Matches devices of one type that have one event code.
    /// </summary>
    public class StatusFilter
    {
        public DeviceType DeviceType { get; set; }
        public EventCode EventCode { get; set; }
    }

    public class GetDevicesInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        /// <summary>
        /// This is a non-nullable enum, so an omitted value binds to the enum's default instead of
        /// meaning no filter.
        /// </summary>
        public DeviceType DeviceTypeFilter { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
    }

    public class GetWmsDevicesInputBase : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        public bool OnlySelected { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
    }

    public partial class GetWmsDevicesInput : GetWmsDevicesInputBase
    {
        public DeviceType DeviceTypeFilter { get; set; }
        public string SearchString { get; set; }
        public List<int> RegionsFilter { get; set; }
        /// <summary>
        /// TypeFilter is nullable, so leaving it out gives null rather than ControllerType, which
        /// is 0.
        /// </summary>
        public DeviceTypeFilterEnum? TypeFilter { get; set; }
        public List<int> AssignedRegions { get; set; }
        public bool FilterByKeypadRegion { get; set; }
        /// <summary>
        /// The entries are nullable, so the list can hold null alongside actual addresses.
        /// </summary>
        public List<int?> ParentControllerAddress { get; set; }
        public string HolidayUid { get; set; }
        public string TimezoneUid { get; set; }
        /// <summary>
        /// This has three states, and null differs from false by leaving the flag unset.
        /// </summary>
        public bool? master { get; set; }
    }

    /// <summary>
    /// Which controllers a controller listing keeps (GetWmsDevicesInput.TypeFilter).
    /// </summary>
    public enum DeviceTypeFilterEnum
    {
        /// <summary>
        /// The values are numbered explicitly, so each name keeps its number when it is sent as an
        /// integer.
        /// </summary>
        ControllerType = 0,
        ControllerEnrolled = 1,
        ControllerServiceCard = 2
    }

    /// <summary>
    /// Inherits every WMS listing filter and adds a single device UID.
    /// </summary>
    public class GetWmsDevicesForControlInput : GetWmsDevicesInput
    {
        public string DeviceUID { get; set; }
    }

    /// <summary>
    /// Shares the WMS base filters but types the device filter as ThirtPartyDeviceType instead of
    /// DeviceType.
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
        /// Takes several device types at once, where the other inputs take only one.
        /// </summary>
        public IList<DeviceType> DeviceTypesFilter { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
    }

    /// <summary>
    /// Describes one place a device is referenced: the form, the field, the address and a
    /// description.
    /// </summary>
    public class UsageInfo
    {
        public string FormName { get; set; }
        public string FieldName { get; set; }
        public int Address { get; set; }
        public string Description { get; set; }
    }

    public partial class CreateOrEditDeviceDtoOutput
    {
        public CreateOrEditDeviceDto Device { get; set; }
        /// <summary>
        /// Lists each place the device is referenced, as UsageInfo entries.
        /// </summary>
        public IList<UsageInfo> UsageInfos { get; set; }
        /// <summary>
        /// The configuration of the timezone, alarm group, channel event and server records (the
        /// other devices carry theirs in Device.ConfigData).
        /// </summary>
        public object ConfigData { get; set; }
        /// <summary>
        /// Type of the device's parent (of the parent's parent when the parent is a reader).
        /// </summary>
        public DeviceType? ParentType { get; set; }
        public bool AddChildSupported { get; set; }
    }
}
