/*
 * Turns an AlarmResponse entity into the AlarmResponseEditDto used for editing, the reverse of the
 * edit-DTO-to-entity mapper. Mapperly generates both MapInternal bodies by matching member names.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class AlarmResponseToAlarmResponseEditDtoMapper : MapperBase<AlarmResponse, AlarmResponseEditDto>
{
    public override AlarmResponseEditDto Map(AlarmResponse source) => MapInternal(source);
    /// <summary>
    /// Fills a caller-supplied DTO, while the one-argument overload allocates a new one.
    /// </summary>
    public override void Map(AlarmResponse source, AlarmResponseEditDto destination) => MapInternal(source, destination);

    private partial AlarmResponseEditDto MapInternal(AlarmResponse source);
    private partial void MapInternal(AlarmResponse source, AlarmResponseEditDto destination);
}
