/*
 * Converts an AutomationActionDto into an AutomationAction entity through Mapperly-generated
 * partial methods that the two Map overrides forward to.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class AutomationActionDtoToAutomationActionMapper : MapperBase<AutomationActionDto, AutomationAction>
{
    public override AutomationAction Map(AutomationActionDto source) => MapInternal(source);
    /// <summary>
    /// Updates an entity that already exists in place. Members that Mapperly does not map keep
    /// their current values.
    /// </summary>
    public override void Map(AutomationActionDto source, AutomationAction destination) => MapInternal(source, destination);

    private partial AutomationAction MapInternal(AutomationActionDto source);
    private partial void MapInternal(AutomationActionDto source, AutomationAction destination);
}
