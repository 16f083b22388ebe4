/*
 * Converts an edited AlarmResponseEditDto back into an AlarmResponse entity, with the member
 * copying generated by Mapperly behind two forwarding Map overrides.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class AlarmResponseEditDtoToAlarmResponseMapper : MapperBase<AlarmResponseEditDto, AlarmResponse>
{
    public override AlarmResponse Map(AlarmResponseEditDto source) => MapInternal(source);
    /// <summary>
    /// Writes into an existing entity instead of creating one, so target members that Mapperly does
    /// not map keep their current values.
    /// </summary>
    public override void Map(AlarmResponseEditDto source, AlarmResponse destination) => MapInternal(source, destination);

    private partial AlarmResponse MapInternal(AlarmResponseEditDto source);
    private partial void MapInternal(AlarmResponseEditDto source, AlarmResponse destination);
}
