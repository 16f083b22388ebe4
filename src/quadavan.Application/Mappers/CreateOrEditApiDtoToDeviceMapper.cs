/*
 * Builds or updates a Device from a CreateOrEditApiDto: generated code copies matching members,
 * then Type is set by hand from ApiType; ParentId is not written by either overload.
 */
using quadavan.ServiceCore.Shared;
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CreateOrEditApiDtoToDeviceMapper : MapperBase<CreateOrEditApiDto, Device>
{
    public override Device Map(CreateOrEditApiDto source)
    {
        var dest = MapInternal(source);
        // The cast keeps the numeric value, not the name, and runs after MapInternal so it
        // replaces any generated value.
        dest.Type = (DeviceType)source.ApiType; // override
        return dest;
    }

    public override void Map(CreateOrEditApiDto source, Device destination)
    {
        MapInternal(source, destination);
        destination.Type = (DeviceType)source.ApiType; // override
    }

    [MapperIgnoreTarget(nameof(Device.ParentId))]
    private partial Device MapInternal(CreateOrEditApiDto source);

    [MapperIgnoreTarget(nameof(Device.ParentId))]
    private partial void MapInternal(CreateOrEditApiDto source, Device destination);
}
