/*
 * Device shapes for listings, control and the API. DeviceDto is a wide row that several listings
 * fill with different subsets of its fields, and DeviceControlDto extends it with status and
 * command data. The Api classes repeat the core fields flat instead of inheriting them, so a field
 * added to DeviceDto does not appear in them. DeviceLicenseInfoDto decodes a packed license
 * integer into name/value rows inside its constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public partial class DeviceDto : Abp.Application.Services.Dto.EntityDto
    {
        public int? ParentId { get; set; }

        public DeviceType Type { get; set; }

        /// <summary>
        /// This is an int here, while CreateOrEditDeviceDto carries Model as a short.
        /// </summary>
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
        public string PinCode { get; set; }

        public string ControllerName { get; set; }

        /// <summary>
        /// The row as the device listing of WmsDevicesAppService.GetDevicesQuery projects it.
        /// DeviceType and IsEnabled are the same values as Type and Enabled.
        /// </summary>
        public int? Zone { get; set; }
        public string SerialNumber { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This has no storage of its own. The getter and setter go through Type, so when a request
        /// binds both Type and DeviceType, the one set last wins.
        /// </summary>
        public DeviceType DeviceType { get => Type; set => Type = value; }
        /// <summary>
        /// This also goes through Enabled, so the same last-set-wins rule applies to Enabled and
        /// IsEnabled.
        /// </summary>
        public bool? IsEnabled { get => Enabled; set => Enabled = value; }
        public int? ActionState { get; set; }
        public bool? PendingChanges { get; set; }
        public int? MDM { get; set; }
        /// <summary>
        /// Holds configuration as text, separate from the object-typed ConfigData of the edit DTO.
        /// </summary>
        public string configurationData { get; set; }
        public int? SourceId { get; set; }
        public int? RecordNo { get; set; }

        /// <summary>
        /// A string held apart from the bool Selected above; nothing here keeps the two in step.
        /// </summary>
        public string IsSelected { get; set; }

        /// <summary>
        /// The row as the controller listing of WmsControllersAppService.GetAll projects it: the
        /// controller's number and USB number (its own or its parent's identity), the parent's address
        /// and name, the address as text, the region's name, Gallagher and REX-in (ROK) flags; Version
        /// and Tzs are sent blank.
        /// </summary>
        public string Version { get; set; }
        public string ControllerNo { get; set; }
        public string USBNo { get; set; }
        public int? Controller { get; set; }
        public string ControllerType { get; set; }
        public string Tzs { get; set; }
        public string Text { get; set; }
        public string RegionName { get; set; }
        public bool GallagherSetup { get; set; }
        public bool ROKEnabled { get; set; }

        /// <summary>
        /// The row as the region device lists of WmsRegionsAppService project it: network address and
        /// port, tenant and the device type as a number.
        /// </summary>
        public string Ip { get; set; }
        public int? Port { get; set; }
        public int? TenantId { get; set; }
        /// <summary>
        /// Stored separately from Type, so setting one does not change the other.
        /// </summary>
        public int DeviceTypeId { get; set; }

        /// <summary>
        /// When the device was added (the controller list of a site shows it).
        /// </summary>
        public System.DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// Pairs a device with whether it matched a controller, the device types involved and how many
    /// devices matched.
    /// </summary>
    public class MatchedControllerDto
    {
        public DeviceDto Device { get; set; }
        public bool ControllerMatched { get; set; }

        public IList<DeviceType> Types { get; set; }
        public int MatchedDeviceCount { get; set; }
    }

    /// <summary>
    /// Returns only the id and the device UID of a device.
    /// </summary>
    public class DeviceResultDto : Abp.Application.Services.Dto.EntityDto
    {
        public string DeviceUid { get; set; }
    }

    public partial class DeviceControlDto : DeviceDto
    {
        /// <summary>
        /// DeviceControlDto inherits the whole DeviceDto row and adds the parent's name, status
        /// texts, supported commands and the chosen command.
        /// </summary>
        public string ParentName { get; set; }
        public IList<string> Statuses { get; set; }
        public IList<SupportCommandInfo> SupportCommands { get; set; }

        public CommandAction SelectedCommand { get; set; }
    }

    /// <summary>
    /// Mirrors the core of DeviceDto for the API. Where DeviceDto carries the PinCode text, this
    /// carries HasPin, a flag.
    /// </summary>
    public class ApiDeviceDto : Abp.Application.Services.Dto.EntityDto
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
        /// This only states whether a pin exists.
        /// </summary>
        public bool HasPin { get; set; }

        public string ControllerName { get; set; }

    }

    /// <summary>
    /// A flat API form of DeviceControlDto that does not derive from DeviceDto. It uses the API
    /// command info and action types instead.
    /// </summary>
    public class ApiDeviceControlDto : Abp.Application.Services.Dto.EntityDto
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

    /// <summary>
    /// The nullable Id is not set by the constructor, so it stays null unless a caller assigns it.
    /// </summary>
    public class DeviceLicenseInfoDto: Abp.Application.Services.Dto.EntityDto<int?>
    {
        /// <summary>
        /// The initializer runs before the constructor body, so the Add calls below always have a
        /// list. Rows keep the order in which they are added.
        /// </summary>
        public IList<System.Tuple<string, string>> Properties { get; set; } = new List<System.Tuple<string, string>>();
        /// <summary>
        /// Reads the license word in parts: Doors from bit 0, Users from bits 8 to 15 and Mode from
        /// bits 16 to 23. Bits 1 to 7 and 24 to 31 are never read. For example, 0x00020101 has bit
        /// 0 set, so Doors is 8. Then (0x00020101 &gt;&gt; 8) &amp; 0xff = 1, so Users is 65535,
        /// and (0x00020101 &gt;&gt; 16) &amp; 0xff = 2, so Mode is NAC Extended 4 door.
        /// </summary>
        public DeviceLicenseInfoDto(int licenseStatus, string identity )
        {
            // A null or empty identity becomes an empty value, so the SID row is always the first
            // entry.
            Properties.Add(new Tuple<string, string>("UltraSync SID", string.IsNullOrEmpty(identity) ? "" : identity));
            // Only bit 0 decides this: when it is set Doors is 8, and when it is clear Doors is 4.
            Properties.Add(new Tuple<string, string>("Doors", (licenseStatus & 1) > 0 ? "8" : "4"));
            // Shifting right by 8 and masking with 0xff keeps only the second byte, which gives a
            // value from 0 to 255 even when licenseStatus is negative.
            var users = (licenseStatus >> 8) & 0xff;
            switch (users) {
                case 0:
                    Properties.Add(new Tuple<string, string>("Users", "2000"));
                    break;

                case 1:
                    Properties.Add(new Tuple<string, string>("Users", "65535"));
                    break;

                case 2:
                    Properties.Add(new Tuple<string, string>("Users", "250000"));
                    break;

                // Any value from 3 to 255 gives Users 0.
                default:
                    Properties.Add(new Tuple<string, string>("Users", "0"));
                    break;
            }
            // The third byte, also in the range 0 to 255.
            var mode = (licenseStatus >> 16) & 0xff;
            // This switch has no default, so a value above 7 adds no Mode row. Properties then
            // holds three entries instead of four.
            switch (mode) {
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
}
