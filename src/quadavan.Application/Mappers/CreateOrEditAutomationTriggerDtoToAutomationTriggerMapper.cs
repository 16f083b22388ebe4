/*
 * Turns a CreateOrEditAutomationTriggerDto into an AutomationTrigger entity through
 * Mapperly-generated partial methods with no hand-written adjustments.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class CreateOrEditAutomationTriggerDtoToAutomationTriggerMapper : MapperBase<CreateOrEditAutomationTriggerDto, AutomationTrigger>
{
    public override AutomationTrigger Map(CreateOrEditAutomationTriggerDto source)
    {
        return MapInternal(source);
    }

    /// <summary>
    /// Updates the given entity in place, so target members without a source match keep their
    /// values.
    /// </summary>
    public override void Map(CreateOrEditAutomationTriggerDto source, AutomationTrigger destination)
    {
        MapInternal(source, destination);
    }

    private partial AutomationTrigger MapInternal(CreateOrEditAutomationTriggerDto source);

    private partial void MapInternal(CreateOrEditAutomationTriggerDto source, AutomationTrigger destination);
}
