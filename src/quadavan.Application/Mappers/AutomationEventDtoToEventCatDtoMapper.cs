/*
 * Copies an AutomationEventDto into an EventCatDto, as a new instance or into an existing one.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class AutomationEventDtoToEventCatDtoMapper : MapperBase<AutomationEventDto, EventCatDto>
{
    public override EventCatDto Map(AutomationEventDto source)
    {
        return MapInternal(source);
    }

    public override void Map(AutomationEventDto source, EventCatDto destination)
    {
        MapInternal(source, destination);
    }

    /// <summary>
    /// Mapperly generates both bodies, matching members by name with no ignored targets.
    /// </summary>
    private partial EventCatDto MapInternal(AutomationEventDto source);

    private partial void MapInternal(AutomationEventDto source, EventCatDto destination);
}
