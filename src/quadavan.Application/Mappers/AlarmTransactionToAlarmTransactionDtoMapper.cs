/*
 * Maps AlarmTransaction to AlarmTransactionDto. Unlike the other mappers, Mapperly implements the
 * overridden Map methods themselves, so there is no MapInternal layer.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class AlarmTransactionToAlarmTransactionDtoMapper : MapperBase<AlarmTransaction, AlarmTransactionDto>
{
    public override partial AlarmTransactionDto Map(AlarmTransaction source);
    public override partial void Map(AlarmTransaction source, AlarmTransactionDto destination);
}
