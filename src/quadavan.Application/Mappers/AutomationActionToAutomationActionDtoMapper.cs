/*
 * Turns an AutomationAction entity into an AutomationActionDto, as a new object or into an
 * existing one; both Map overrides delegate to Mapperly-generated partial methods.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class AutomationActionToAutomationActionDtoMapper : MapperBase<AutomationAction, AutomationActionDto>
{
    public override AutomationActionDto Map(AutomationAction source)
    {
        return MapInternal(source);
    }

    public override void Map(AutomationAction source, AutomationActionDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Skipped by the generator, so ExtraParameters stays at its default or prior value and is not
    /// filled by this mapper.
    /// </summary>
    [MapperIgnoreTarget(nameof(AutomationActionDto.ExtraParameters))]
    private partial AutomationActionDto MapInternal(AutomationAction source);

    [MapperIgnoreTarget(nameof(AutomationActionDto.ExtraParameters))]
    private partial void MapInternal(AutomationAction source, AutomationActionDto destination);
}
