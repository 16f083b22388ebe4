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
    /// Mapper for mapping <see cref="T:quadavan.Authorization.Roles.Dto.RoleEditDto" /> to <see cref="T:quadavan.Authorization.Roles.Role" />.
    /// </summary>
    public class RoleEditDtoToRoleMapper : MapperBase<RoleEditDto, Role>
    {
        /// <summary>
        /// Map <see cref="RoleEditDto" /> to a new <see cref="T:quadavan.Authorization.Roles.Role" />.
        /// </summary>
        /// <param name="source">Source <see cref="RoleEditDto" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.Authorization.Roles.Role" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override Role Map(RoleEditDto source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new Role
            {
                DisplayName = source.DisplayName,
                IsDefault = source.IsDefault
            };

            if (source.Id.HasValue)
                target.Id = source.Id.Value;
            
            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Authorization.Roles.Role" />.
        /// </summary>
        /// <param name="source">Source <see cref="RoleEditDto" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Authorization.Roles.Role" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(RoleEditDto source, Role destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.DisplayName = source.DisplayName;
            destination.IsDefault = source.IsDefault;
            
            if (source.Id.HasValue)
                destination.Id = source.Id.Value;
        }
    }
}
