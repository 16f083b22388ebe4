/*
 * Provides Mapperly mappers that convert custom fields in both directions between the CustomField
 * entity and two DTO shapes, CreateOrEditCustomFieldDto and CustomFieldDto. Every class follows
 * the same pattern: the ABP MapperBase overrides forward to generated private MapInternal methods.
 * One MapInternal creates a new target and the other fills a target the caller supplies. Pairing
 * each DTO-to-entity mapper with its reverse lets a value go from entity to DTO and back onto an
 * existing entity.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;  

namespace quadavan.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CreateOrEditCustomFieldDtoToCustomFieldMapper
    : MapperBase<Entities.Dtos.CreateOrEditCustomFieldDto, CustomField>
{
    public override CustomField Map(Entities.Dtos.CreateOrEditCustomFieldDto source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Applies the DTO's matching members onto an entity the caller already holds rather than
    /// creating a new one, so that instance keeps any members the DTO does not supply.
    /// </summary>
    public override void Map(Entities.Dtos.CreateOrEditCustomFieldDto source, CustomField destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Mapperly generates this body. Under the Target strategy, any CustomField member without a
    /// same-named DTO member is reported at build time, so a new entity property needs a matching
    /// DTO property or an explicit mapping attribute.
    /// </summary>
    private partial CustomField MapInternal(Entities.Dtos.CreateOrEditCustomFieldDto source);

    private partial void MapInternal(Entities.Dtos.CreateOrEditCustomFieldDto source, [MappingTarget] CustomField destination);
}

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CustomFieldToCreateOrEditCustomFieldDtoMapper
    : MapperBase<CustomField, Entities.Dtos.CreateOrEditCustomFieldDto>
{
    public override Entities.Dtos.CreateOrEditCustomFieldDto Map(CustomField source)
    {
        return MapInternal(source);
    }

    public override void Map(CustomField source, Entities.Dtos.CreateOrEditCustomFieldDto destination)
    {
        MapInternal(source, destination);
    }

    private partial Entities.Dtos.CreateOrEditCustomFieldDto MapInternal(CustomField source);

    private partial void MapInternal(CustomField source, [MappingTarget] Entities.Dtos.CreateOrEditCustomFieldDto destination);
}

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CustomFieldDtoToCustomFieldMapper
    : MapperBase<Entities.Dtos.CustomFieldDto, CustomField>
{
    public override CustomField Map(Entities.Dtos.CustomFieldDto source)
    {
        return MapInternal(source);
    }

    public override void Map(Entities.Dtos.CustomFieldDto source, CustomField destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Same generated mapping as the create-or-edit variant, but it reads from CustomFieldDto, so
    /// each shape must separately cover every CustomField member.
    /// </summary>
    private partial CustomField MapInternal(Entities.Dtos.CustomFieldDto source);

    private partial void MapInternal(Entities.Dtos.CustomFieldDto source, [MappingTarget] CustomField destination);
}

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class CustomFieldToCustomFieldDtoMapper
    : MapperBase<CustomField, Entities.Dtos.CustomFieldDto>
{
    public override Entities.Dtos.CustomFieldDto Map(CustomField source)
    {
        return MapInternal(source);
    }

    public override void Map(CustomField source, Entities.Dtos.CustomFieldDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// In this direction only the DTO's members are checked, so CustomField members the DTO does
    /// not declare are simply not copied.
    /// </summary>
    private partial Entities.Dtos.CustomFieldDto MapInternal(CustomField source);

    private partial void MapInternal(CustomField source, [MappingTarget] Entities.Dtos.CustomFieldDto destination);
}
