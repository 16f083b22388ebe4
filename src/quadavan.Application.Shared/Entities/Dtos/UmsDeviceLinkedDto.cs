/*
 * Describes the links of a device at a controller address: a total LinkedCount, counts per
 * DeviceType and the linked devices' common details. It also holds the input that names the
 * controller and the address.
 */
using System.Collections.Generic;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class UmsDeviceLinkInfo
    {
        public DeviceType DeviceType { get; set; }

        public int Count { get; set; }
    }

    public class UmsDeviceLinkedDto
    {
        public int LinkedCount { get; set; }
        public IList<UmsDeviceLinkInfo> DeviceLinkInfos { get; set; }
        
        public IList<UmsDeviceCommonDto> DeviceDetailLinkInfos { get; set; }
    }

    public class UmsDeviceLinkedInput
    {
        public int ControllerId{get;set;}
        public int Address{get;set;}
    }
}
