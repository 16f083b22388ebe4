using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Authorization.Roles;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Mapperly;
using Abp.MultiTenancy;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Roles.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:quadavan.Authorization.Roles.Role" /> to <see cref="T:quadavan.Authorization.Roles.Dto.RoleEditDto" />.
    /// </summary>
    public class RoleToRoleEditDtoMapper : MapperBase<Role, RoleEditDto>
    {
        /// <summary>
        /// Map <see cref="Role" /> to a new <see cref="T:quadavan.Authorization.Roles.Dto.RoleEditDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Role" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.Authorization.Roles.Dto.RoleEditDto" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override RoleEditDto Map(Role source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new RoleEditDto
            {
                Id = source.Id,
                DisplayName = source.DisplayName,
                IsDefault = source.IsDefault
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Authorization.Roles.Dto.RoleEditDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Role" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Authorization.Roles.Dto.RoleEditDto" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Role source, RoleEditDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.DisplayName = source.DisplayName;
            destination.IsDefault = source.IsDefault;
        }
    }
}
