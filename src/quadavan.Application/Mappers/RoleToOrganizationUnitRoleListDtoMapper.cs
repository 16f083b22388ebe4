using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Authorization.Roles;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Extensions;
using Abp.Mapperly;
using Abp.MultiTenancy;
using quadavan.Authorization.Roles;
using quadavan.Organizations.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:quadavan.Authorization.Roles.Role" /> to <see cref="T:quadavan.Organizations.Dto.OrganizationUnitRoleListDto" />.
    /// </summary>
    public class RoleToOrganizationUnitRoleListDtoMapper : MapperBase<Role, OrganizationUnitRoleListDto>
    {
        /// <summary>
        /// Map <see cref="Role" /> to a new <see cref="T:quadavan.Organizations.Dto.OrganizationUnitRoleListDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Role" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.Organizations.Dto.OrganizationUnitRoleListDto" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override OrganizationUnitRoleListDto Map(Role source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new OrganizationUnitRoleListDto
            {
                DisplayName = source.DisplayName,
                Name = source.Name,
                Id = source.Id
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Organizations.Dto.OrganizationUnitRoleListDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Role" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Organizations.Dto.OrganizationUnitRoleListDto" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Role source, OrganizationUnitRoleListDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.DisplayName = source.DisplayName;
            destination.Name = source.Name;
            destination.Id = source.Id;
        }
    }
}
