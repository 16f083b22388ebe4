/*
 * Turns a Device entity into a CreateOrEditApiDto, the reverse of
 * CreateOrEditApiDtoToDeviceMapper: generated code copies matching members, then ApiType is set
 * from Type.
 */
using quadavan.ServiceCore.Shared;
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class DeviceToCreateOrEditApiDtoMapper : MapperBase<Device, CreateOrEditApiDto>
{
    public override CreateOrEditApiDto Map(Device source)
    {
        var dest = MapInternal(source);
        // Casting keeps the numeric value; being last, it replaces anything MapInternal wrote to
        // ApiType.
        dest.ApiType = (ApiType)source.Type;
        return dest;
    }

    public override void Map(Device source, CreateOrEditApiDto destination)
    {
        MapInternal(source, destination);
        destination.ApiType = (ApiType)source.Type;
    }

    private partial CreateOrEditApiDto MapInternal(Device source);

    private partial void MapInternal(Device source, CreateOrEditApiDto destination);
}
