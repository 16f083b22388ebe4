/*
 * Turns an AutomationAction entity into a CreateOrEditAutomationActionDto, new or filled in place;
 * both Map overrides call partial methods whose bodies Mapperly generates from matching member
 * names.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class AutomationActionToCreateOrEditAutomationActionDtoMapper : MapperBase<AutomationAction, CreateOrEditAutomationActionDto>
{
    public override CreateOrEditAutomationActionDto Map(AutomationAction source)
    {
        return MapInternal(source);
    }

    public override void Map(AutomationAction source, CreateOrEditAutomationActionDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// The entity holds ExtraParameters as JSON text, as the reverse mapper writes it, so it is not
    /// copied here.
    /// </summary>
    [MapperIgnoreTarget(nameof(CreateOrEditAutomationActionDto.ExtraParameters))]
    private partial CreateOrEditAutomationActionDto MapInternal(AutomationAction source);

    [MapperIgnoreTarget(nameof(CreateOrEditAutomationActionDto.ExtraParameters))]
    private partial void MapInternal(AutomationAction source, CreateOrEditAutomationActionDto destination);
    
}
