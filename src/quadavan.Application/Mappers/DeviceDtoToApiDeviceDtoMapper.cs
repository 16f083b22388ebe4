/*
 * Turns a DeviceDto into an ApiDeviceDto. Mapperly generates the property copy in the partial
 * MapInternal methods, and each Map override then sets HasPin from PinCode by hand.
 */
using Riok.Mapperly.Abstractions;
using Abp.Collections.Extensions;
using Abp.Extensions;
using Abp.Dependency;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class DeviceDtoToApiDeviceDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.DeviceDto, quadavan.Entities.Dtos.ApiDeviceDto>
    {
        private partial quadavan.Entities.Dtos.ApiDeviceDto MapInternal (quadavan.Entities.Dtos.DeviceDto source);

        public override quadavan.Entities.Dtos.ApiDeviceDto Map (quadavan.Entities.Dtos.DeviceDto source)
        {
            var result = MapInternal(source);
            // Set after the generated copy so it replaces anything MapInternal assigned; a PinCode
            // of "1234" gives true, while null or "" gives false.
            result.HasPin = !source.PinCode.IsNullOrEmpty();
            return result;
        }

        private partial void MapInternal (quadavan.Entities.Dtos.DeviceDto source, quadavan.Entities.Dtos.ApiDeviceDto destination);

        public override void Map (quadavan.Entities.Dtos.DeviceDto source, quadavan.Entities.Dtos.ApiDeviceDto destination)
        {
            MapInternal(source, destination);
            destination.HasPin = !source.PinCode.IsNullOrEmpty();
        }
    }
}
