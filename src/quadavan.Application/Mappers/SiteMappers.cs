/*
 * Maps sites in both directions between CreateOrEditSiteDto and the Site entity, with one Mapperly
 * mapper for each direction. Each public override forwards to a generated private MapInternal. The
 * one-argument form returns a new object, and the two-argument form fills the object passed in.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;  
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CreateOrEditSiteDtoToSiteMapper
    : MapperBase<CreateOrEditSiteDto, Site>
{
    public override Site Map(CreateOrEditSiteDto source)
    {
        return MapInternal(source);
    }

    public override void Map(CreateOrEditSiteDto source, Site destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Mapperly builds a new Site from the same-named DTO members and flags at build time any Site
    /// member that has no DTO counterpart.
    /// </summary>
    private partial Site MapInternal(CreateOrEditSiteDto source);

    private partial void MapInternal(CreateOrEditSiteDto source, [MappingTarget] Site destination);

}

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class SiteToCreateOrEditSiteDtoMapper
    : MapperBase<Site, CreateOrEditSiteDto>
{
    public override CreateOrEditSiteDto Map(Site source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Copies a Site onto a supplied DTO and leaves unchanged any DTO member that has no mapped
    /// source value.
    /// </summary>
    public override void Map(Site source, CreateOrEditSiteDto destination)
    {
        MapInternal(source, destination);
    }

    private partial CreateOrEditSiteDto MapInternal(Site source);

    private partial void MapInternal(Site source, [MappingTarget] CreateOrEditSiteDto destination);

}
