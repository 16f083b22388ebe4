/*
 * Converts two different input types into one GetCommonDevicesInput, so a caller holding either
 * can use a single device query. Each mapper's public Map overrides delegate to private partial
 * MapInternal methods, and Mapperly generates their bodies at build time by matching member names.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;


[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class GetAllCommonsInputToGetCommonDevicesInputMapper
    : MapperBase<GetAllCommonsInput, GetCommonDevicesInput>
{
    public override GetCommonDevicesInput Map(GetAllCommonsInput source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Writes into an existing destination instead of allocating a new one, so the caller keeps its
    /// instance. Members the generated code does not set keep their earlier values.
    /// </summary>
    public override void Map(GetAllCommonsInput source, GetCommonDevicesInput destination)
    {
        MapInternal(source, destination);
    }

    private partial GetCommonDevicesInput MapInternal(GetAllCommonsInput source);

    private partial void MapInternal(GetAllCommonsInput source, [MappingTarget] GetCommonDevicesInput destination);

}


[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class GetControllerCommonsInputToGetCommonDevicesInputMapper
    : MapperBase<GetControllerCommonsInput, GetCommonDevicesInput>
{
    public override GetCommonDevicesInput Map(GetControllerCommonsInput source)
    {
        return MapInternal(source);
    }

    public override void Map(GetControllerCommonsInput source, GetCommonDevicesInput destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Because the strategy is Target, the build reports any GetCommonDevicesInput member that has
    /// no matching source member. Extra members on GetControllerCommonsInput are ignored without a
    /// warning.
    /// </summary>
    private partial GetCommonDevicesInput MapInternal(GetControllerCommonsInput source);

    private partial void MapInternal(GetControllerCommonsInput source, [MappingTarget] GetCommonDevicesInput destination);

}
