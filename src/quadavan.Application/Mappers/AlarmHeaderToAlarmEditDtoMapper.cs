/*
 * Mapperly generates the bodies of the partial methods here, copying name-matched members of an
 * AlarmHeader into a new or existing AlarmEditDto. The two public Map overrides only forward to
 * them.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;
using Riok.Mapperly.Abstractions.ReferenceHandling;

namespace quadavan.Mappers;

[Mapper]
public partial class AlarmHeaderToAlarmEditDtoMapper : MapperBase<AlarmHeader, AlarmEditDto>
{
    public override AlarmEditDto Map(AlarmHeader source) => MapInternal(source);
    public override void Map(AlarmHeader source, AlarmEditDto destination) => MapInternal(source, destination);

    private partial AlarmEditDto MapInternal(AlarmHeader source);
    private partial void MapInternal(AlarmHeader source, AlarmEditDto destination);

    /// <summary>
    /// Mapperly can call this declared method for any AlarmTransaction member it has to convert
    /// while generating MapInternal.
    /// </summary>
    private partial AlarmTransactionDto MapAlarmTransaction(AlarmTransaction source);
}
