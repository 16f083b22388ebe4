/*
 * This is the reverse of the automation-DTO-to-Device mapper. Mapperly copies name-matched members
 * of a Device into a CreateOrEditAutomationDto, and Description is carried over by hand into Note.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using System.Diagnostics.CodeAnalysis;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class DeviceToCreateOrEditAutomationDtoMapper : MapperBase<Device, CreateOrEditAutomationDto>
{
    public override CreateOrEditAutomationDto Map(Device source)
    {
        var dto = MapInternal(source);
        // Runs after the generated copy, so Note ends up holding Description.
        dto.Note = source.Description;
        return dto;
    }

    public override void Map(Device source, CreateOrEditAutomationDto destination)
    {
        MapInternal(source, destination);
        destination.Note = source.Description;
    }

    /// <summary>
    /// Keeps Mapperly from reporting Description as an unmapped source member, because Map copies
    /// it into Note instead.
    /// </summary>
    [MapperIgnoreSource(nameof(Device.Description))]
    private partial CreateOrEditAutomationDto MapInternal(Device source);

    /// <summary>
    /// The in-place overload needs its own attribute, since Mapperly configures each mapping method
    /// separately.
    /// </summary>
    [MapperIgnoreSource(nameof(Device.Description))]
    private partial void MapInternal(Device source, CreateOrEditAutomationDto destination);
}
