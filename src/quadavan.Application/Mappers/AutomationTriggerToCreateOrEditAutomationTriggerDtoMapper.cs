/*
 * Turns an AutomationTrigger entity into a CreateOrEditAutomationTriggerDto; both Map overrides
 * delegate to Mapperly-generated partial methods, with no members ignored or overridden by hand.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class AutomationTriggerToCreateOrEditAutomationTriggerDtoMapper : MapperBase<AutomationTrigger, CreateOrEditAutomationTriggerDto>
{
    public override CreateOrEditAutomationTriggerDto Map(AutomationTrigger source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Fills the supplied destination in place; members with no source match keep their prior
    /// values.
    /// </summary>
    public override void Map(AutomationTrigger source, CreateOrEditAutomationTriggerDto destination)
    {
        MapInternal(source, destination);
    }

    private partial CreateOrEditAutomationTriggerDto MapInternal(AutomationTrigger source);

    private partial void MapInternal(AutomationTrigger source, CreateOrEditAutomationTriggerDto destination);
}
