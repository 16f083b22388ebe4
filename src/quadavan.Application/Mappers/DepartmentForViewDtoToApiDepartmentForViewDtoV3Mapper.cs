using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Extensions;
using Abp.Localization;
using Abp.Mapperly;
using Abp.MultiTenancy;
using Abp.Notifications;
using Microsoft.Extensions.Configuration;
using quadavan.Authorization;
using quadavan.Core.Shared;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Organizations.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:quadavan.Entities.Dtos.DepartmentForViewDto"/> to <see cref="T:quadavan.Entities.Dtos.ApiDepartmentForViewDtoV3"/>.
    /// </summary>
    public class DepartmentForViewDtoToApiDepartmentForViewDtoV3Mapper : MapperBase<DepartmentForViewDto, ApiDepartmentForViewDtoV3>
    {
        /// <summary>
        /// Map <see cref="DepartmentForViewDto"/> to a new <see cref="T:quadavan.Entities.Dtos.ApiDepartmentForViewDtoV3" />.
        /// </summary>
        /// <param name="source">Source <see cref="DepartmentForViewDto"/> value.</param>
        /// <returns>Created <see cref="T:quadavan.Entities.Dtos.ApiDepartmentForViewDtoV3" />.</returns>
        public override ApiDepartmentForViewDtoV3 Map(DepartmentForViewDto source)
        {
            return MapInternal(source);
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Entities.Dtos.ApiDepartmentForViewDtoV3" />.
        /// </summary>
        /// <param name="source">Source <see cref="DepartmentForViewDto"/> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Entities.Dtos.ApiDepartmentForViewDtoV3" /> value.</param>
        public override void Map(DepartmentForViewDto source, ApiDepartmentForViewDtoV3 destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        private ApiDepartmentForViewDtoV3 MapInternal(DepartmentForViewDto source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new ApiDepartmentForViewDtoV3
            {
                Name = source.Name,
                Notes = source.Notes,
                UAGId = source.UAGId
            };

            target.Id = source.Id;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(DepartmentForViewDto source, ApiDepartmentForViewDtoV3 destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.Name = source.Name;
            destination.Notes = source.Notes;
            destination.UAGId = source.UAGId;
        }
    }
}
