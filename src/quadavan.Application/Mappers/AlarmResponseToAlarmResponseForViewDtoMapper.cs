/*
 * Projects an AlarmResponse entity into the AlarmResponseForViewDto used for display. Mapperly
 * generates the name-matched copy behind the forwarding Map overrides.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class AlarmResponseToAlarmResponseForViewDtoMapper : MapperBase<AlarmResponse, AlarmResponseForViewDto>
{
    public override AlarmResponseForViewDto Map(AlarmResponse source) => MapInternal(source);
    /// <summary>
    /// Fills an existing view DTO, while the one-argument overload creates a new one.
    /// </summary>
    public override void Map(AlarmResponse source, AlarmResponseForViewDto destination) => MapInternal(source, destination);

    private partial AlarmResponseForViewDto MapInternal(AlarmResponse source);
    private partial void MapInternal(AlarmResponse source, AlarmResponseForViewDto destination);
}
