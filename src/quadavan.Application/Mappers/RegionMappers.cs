/*
 * Maps regions in both directions between CreateOrEditRegionDto and the Region entity, with one
 * Mapperly mapper for each direction. The public MapperBase overrides delegate to generated
 * MapInternal methods: one allocates a new target and one writes into a given target.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;  
using quadavan.Entities.Dtos;
namespace quadavan.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CreateOrEditRegionDtoToRegionMapper
    : MapperBase<CreateOrEditRegionDto, Region>
{
    public override Region Map(CreateOrEditRegionDto source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Applies DTO values onto an existing Region, which lets the caller edit a region it has
    /// already loaded instead of creating a new one.
    /// </summary>
    public override void Map(CreateOrEditRegionDto source, Region destination)
    {
        MapInternal(source, destination);
    }

    private partial Region MapInternal(CreateOrEditRegionDto source);

    private partial void MapInternal(CreateOrEditRegionDto source, [MappingTarget] Region destination);

}

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class RegionToCreateOrEditRegionDtoMapper
    : MapperBase<Region, CreateOrEditRegionDto>
{
    public override CreateOrEditRegionDto Map(Region source)
    {
        return MapInternal(source);
    }

    public override void Map(Region source, CreateOrEditRegionDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Under the Target strategy, every CreateOrEditRegionDto member needs a matching Region
    /// member, or the build reports it.
    /// </summary>
    private partial CreateOrEditRegionDto MapInternal(Region source);

    private partial void MapInternal(Region source, [MappingTarget] CreateOrEditRegionDto destination);

}
