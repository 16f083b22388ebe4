/*
 * Builds or updates a Device from a CreateOrEditAutomationDto. Mapperly copies the name-matched
 * members, then Note is copied into Description by hand because the names differ.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using System.Diagnostics.CodeAnalysis;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class CreateOrEditAutomationDtoToDeviceMapper : MapperBase<CreateOrEditAutomationDto, Device>
{
    public override Device Map(CreateOrEditAutomationDto source)
    {
        var device = MapInternal(source);
        // Set after MapInternal, so Note replaces whatever the generated code left in Description;
        // a null Note is copied as null.
        device.Description = source.Note;
        return device;
    }

    public override void Map(CreateOrEditAutomationDto source, Device destination)
    {
        MapInternal(source, destination);
        // Same ordering as the creating overload, so the in-place update also ends with
        // Description taken from Note.
        destination.Description = source.Note;
    }

    private partial Device MapInternal(CreateOrEditAutomationDto source);
    private partial void MapInternal(CreateOrEditAutomationDto source, Device destination);
}
