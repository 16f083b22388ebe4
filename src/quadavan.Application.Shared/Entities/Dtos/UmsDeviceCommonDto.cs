/*
 * Groups the device DTOs. It covers the common device view, a config-bearing form, and a match
 * result with ExactMatched and CallerID. It also has a used-versus-total count and per-type link
 * counts. A linked summary holds those counts with the linked devices' details, and an input names
 * a device by controller and address.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class UmsDeviceCommonDto : EntityDto, IDeviceCommonDto
    {
        public string Name { get; set; }
        public int? ControllerId { get; set; }
        public int? Address { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool Selected { get; set; }
        public int? RegionId { get; set; }
    }

    public partial class UmsDeviceConfigCommon : UmsDeviceCommonDto, IEntityDto
    {
        public string ConfigData { get; set; }
    }

    public class UmsDeviceMatchedDto : UmsDeviceCommonDto
    {
        public bool ExactMatched { get; set; }
        public string CallerID { get; set; }
    }

    /// <summary>
    /// Used and Total are plain ints that default to zero.
    /// </summary>
    public class UmsDeviceCountDto
    {
        public int Used { get; set; }
        public int Total { get; set; }
    }

    public class UmsDeviceLinkInfo
    {
        public DeviceType DeviceType { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// LinkedCount sits beside two lists, one of per-type counts and one of device details; both
    /// lists are null unless set.
    /// </summary>
    public class UmsDeviceLinkedDto
    {
        public int LinkedCount { get; set; }
        public IList<UmsDeviceLinkInfo> DeviceLinkInfos { get; set; }
        public IList<UmsDeviceCommonDto> DeviceDetailLinkInfos { get; set; }
    }

    /// <summary>
    /// Address is not nullable here, unlike UmsDeviceCommonDto.Address.
    /// </summary>
    public class UmsDeviceLinkedInput
    {
        public int ControllerId { get; set; }
        public int Address { get; set; }
    }
}
