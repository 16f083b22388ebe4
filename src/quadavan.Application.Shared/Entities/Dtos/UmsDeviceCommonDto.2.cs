/*
 * Defines the common device view, which holds name, controller, address, type, region and a
 * Selected flag. UmsDeviceConfigCommon adds ConfigData to it, and UmsDeviceMatchedDto adds an
 * ExactMatched flag.
 */
using Abp.Application.Services.Dto;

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

    /// <summary>
    /// It lists IEntityDto&lt;int&gt; again, although EntityDto already implements that interface.
    /// </summary>
    public class UmsDeviceConfigCommon : UmsDeviceCommonDto, IEntityDto<int>
    {
        public string ConfigData { get; set; }
    }

    public class UmsDeviceMatchedDto : UmsDeviceCommonDto
    {
        public bool ExactMatched { get; set; }
    }
}
