/*
 * Converts a CCatEventInfo from the shared service-core namespace into an EventCatDto. Mapperly
 * generates the member-by-member copy behind the two forwarding Map overrides.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.ServiceCore.Shared;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class CCatEventInfoToEventCatDtoMapper : MapperBase<CCatEventInfo, EventCatDto>
{
    public override EventCatDto Map(CCatEventInfo source) => MapInternal(source);
    /// <summary>
    /// Copies into a caller-supplied EventCatDto instead of allocating one.
    /// </summary>
    public override void Map(CCatEventInfo source, EventCatDto destination) => MapInternal(source, destination);

    private partial EventCatDto MapInternal(CCatEventInfo source);
    private partial void MapInternal(CCatEventInfo source, EventCatDto destination);
}
