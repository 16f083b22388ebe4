/*
 * Builds or updates an AutomationAction entity from a CreateOrEditAutomationActionDto; generated
 * code copies the plain members, then each Map override stores ExtraParameters as JSON text.
 */
using System.Text.Json;
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers;

[Mapper]
public partial class CreateOrEditAutomationActionDtoToAutomationActionMapper : MapperBase<CreateOrEditAutomationActionDto, AutomationAction>
{
    /// <summary>
    /// Excluded so only the hand-written serialization below sets the entity's ExtraParameters.
    /// </summary>
    [MapperIgnoreTarget(nameof(AutomationAction.ExtraParameters))]
    private partial AutomationAction MapInternal(CreateOrEditAutomationActionDto source);

    public override AutomationAction Map(CreateOrEditAutomationActionDto source)
    {
        var dest = MapInternal(source);

        // A null input stays null instead of becoming the JSON text null; any other value is
        // serialized with default System.Text.Json options.
        dest.ExtraParameters = source.ExtraParameters != null
            ? JsonSerializer.Serialize(source.ExtraParameters)
            : null;

        return dest;
    }

    [MapperIgnoreTarget(nameof(AutomationAction.ExtraParameters))]
    private partial void MapInternal(CreateOrEditAutomationActionDto source, AutomationAction destination);

    public override void Map(CreateOrEditAutomationActionDto source, AutomationAction destination)
    {
        MapInternal(source, destination);

        destination.ExtraParameters = source.ExtraParameters != null
            ? JsonSerializer.Serialize(source.ExtraParameters)
            : null;
    }
}
