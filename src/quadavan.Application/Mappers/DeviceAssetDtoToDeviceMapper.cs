/*
 * Copies a DeviceAssetDto into a Device entity, as a new object or an existing one, with all
 * matching members handled by Mapperly-generated code.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;


[Mapper]
public partial class DeviceAssetDtoToDeviceMapper : MapperBase<DeviceAssetDto, Device>
{
    public override Device Map(DeviceAssetDto source)
    {
        return MapInternal(source);
    }

    public override void Map(DeviceAssetDto source, Device destination)
    {
        MapInternal(source, destination);
    }

    private partial Device MapInternal(DeviceAssetDto source);

    private partial void MapInternal(DeviceAssetDto source, Device destination);
}
