/*
 * Turns a CredentialGroup entity into a CreateOrEditCredGroupDto for editing. Mapperly-generated
 * partial methods sit behind forwarding Map overrides.
 */
using System.CodeDom.Compiler;
using Abp.Mapperly;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers;

[Mapper]
public partial class CredentialGroupToCreateOrEditCredGroupDtoMapper : MapperBase<CredentialGroup, CreateOrEditCredGroupDto>
{
    public override CreateOrEditCredGroupDto Map(CredentialGroup source) => MapInternal(source);
    /// <summary>
    /// Overwrites only the members Mapperly maps in the supplied DTO and leaves the rest as they
    /// were.
    /// </summary>
    public override void Map(CredentialGroup source, CreateOrEditCredGroupDto destination) => MapInternal(source, destination);

    private partial CreateOrEditCredGroupDto MapInternal(CredentialGroup source);
    private partial void MapInternal(CredentialGroup source, CreateOrEditCredGroupDto destination);
}
