/*
 * Copies a Device entity into a DeviceAssetDto, new or in place; both Map overrides delegate to
 * Mapperly-generated partial methods with no members ignored.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class DeviceToDeviceAssetDtoMapper : MapperBase<Device, DeviceAssetDto>
{
    public override DeviceAssetDto Map(Device source)
    {
        return MapInternal(source);
    }

    public override void Map(Device source, DeviceAssetDto destination)
    {
        MapInternal(source, destination);
    }

    private partial DeviceAssetDto MapInternal(Device source);

    private partial void MapInternal(Device source, DeviceAssetDto destination);

}
