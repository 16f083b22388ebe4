/*
 * Converts an EventCatDto into an EventCategory entity. The Map overrides forward to partial
 * methods whose bodies Mapperly generates from matching member names.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class EventCatDtoToEventCategoryMapper : MapperBase<EventCatDto, EventCategory>
{
    public override EventCategory Map(EventCatDto source) => MapInternal(source);
    /// <summary>
    /// Updates an existing EventCategory in place, leaving members Mapperly does not map untouched.
    /// </summary>
    public override void Map(EventCatDto source, EventCategory destination) => MapInternal(source, destination);

    private partial EventCategory MapInternal(EventCatDto source);
    private partial void MapInternal(EventCatDto source, EventCategory destination);
}
