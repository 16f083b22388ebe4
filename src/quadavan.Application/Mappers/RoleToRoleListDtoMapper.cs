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
    /// Mapper for mapping <see cref="T:quadavan.Authorization.Roles.Role" /> to <see cref="T:quadavan.Authorization.Roles.Dto.RoleListDto" />.
    /// </summary>
    public class RoleToRoleListDtoMapper : MapperBase<Role, RoleListDto>
    {
        /// <summary>
        /// Map <see cref="Role" /> to a new <see cref="T:quadavan.Authorization.Roles.Dto.RoleListDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Role" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.Authorization.Roles.Dto.RoleListDto" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override RoleListDto Map(Role source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new RoleListDto
            {
                Name = source.Name,
                DisplayName = source.DisplayName,
                IsStatic = source.IsStatic,
                IsDefault = source.IsDefault,
                CreationTime = source.CreationTime,
                Id = source.Id
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Authorization.Roles.Dto.RoleListDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Role" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Authorization.Roles.Dto.RoleListDto" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Role source, RoleListDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Name = source.Name;
            destination.DisplayName = source.DisplayName;
            destination.IsStatic = source.IsStatic;
            destination.IsDefault = source.IsDefault;
            destination.CreationTime = source.CreationTime;
            destination.Id = source.Id;
        }
    }
}
