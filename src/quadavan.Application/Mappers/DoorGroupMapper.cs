/*
 * Projects the UmsDeviceConfigCommon entity into three DTOs: a door-group view, a floor-group view
 * and a door-group create-or-edit DTO. One entity type therefore backs both door-group and
 * floor-group results, and each target takes only the same-named members it declares. Every mapper
 * forwards its MapperBase overrides to Mapperly-generated private methods, and none here maps in
 * the reverse direction.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;  
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class UmsDeviceConfigCommonToDoorGroupForViewDtoMapper
    : MapperBase<UmsDeviceConfigCommon, DoorGroupForViewDto>
{
    public override DoorGroupForViewDto Map(UmsDeviceConfigCommon source)
    {
        return MapInternal(source);
    }

    public override void Map(UmsDeviceConfigCommon source, DoorGroupForViewDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Mapperly generates this from matching member names. Under the Target strategy, any
    /// DoorGroupForViewDto member without a counterpart on UmsDeviceConfigCommon is a build-time
    /// diagnostic.
    /// </summary>
    private partial DoorGroupForViewDto MapInternal(UmsDeviceConfigCommon source);

    private partial void MapInternal(UmsDeviceConfigCommon source, [MappingTarget] DoorGroupForViewDto destination);

}


[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class UmsDeviceConfigCommonToFloorGroupForViewDtoMapper
    : MapperBase<UmsDeviceConfigCommon, FloorGroupForViewDto>
{
    public override FloorGroupForViewDto Map(UmsDeviceConfigCommon source)
    {
        return MapInternal(source);
    }

    public override void Map(UmsDeviceConfigCommon source, FloorGroupForViewDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Shares its source type with the door-group mappers, so renaming a UmsDeviceConfigCommon
    /// member can break all three generated mappings at once.
    /// </summary>
    private partial FloorGroupForViewDto MapInternal(UmsDeviceConfigCommon source);

    private partial void MapInternal(UmsDeviceConfigCommon source, [MappingTarget] FloorGroupForViewDto destination);

}


[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class UmsDeviceConfigCommonToCreateOrEditDoorGroupDtoMapper
    : MapperBase<UmsDeviceConfigCommon, CreateOrEditDoorGroupDto>
{
    public override CreateOrEditDoorGroupDto Map(UmsDeviceConfigCommon source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Fills a CreateOrEditDoorGroupDto the caller supplies, overwriting only the members mapped
    /// from the entity and leaving the rest as they were.
    /// </summary>
    public override void Map(UmsDeviceConfigCommon source, CreateOrEditDoorGroupDto destination)
    {
        MapInternal(source, destination);
    }

    private partial CreateOrEditDoorGroupDto MapInternal(UmsDeviceConfigCommon source);

    private partial void MapInternal(UmsDeviceConfigCommon source, [MappingTarget] CreateOrEditDoorGroupDto destination);

}
