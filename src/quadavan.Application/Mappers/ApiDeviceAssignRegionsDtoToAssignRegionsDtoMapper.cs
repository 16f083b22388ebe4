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
using Abp.Timing;
using Microsoft.Extensions.Configuration;
using quadavan.Authorization;
using quadavan.Core.Shared;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Organizations.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping source to <see cref="T:quadavan.Entities.Dtos.AssignRegionsDto"/>.
    /// </summary>
    public class ApiDeviceAssignRegionsDtoToAssignRegionsDtoMapper : MapperBase<ApiDeviceAssignRegionsDto, AssignRegionsDto>
    {
        /// <summary>
        /// Map <see cref="ApiDeviceAssignRegionsDto"/> to a new <see cref="T:quadavan.Entities.Dtos.AssignRegionsDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="ApiDeviceAssignRegionsDto"/> value.</param>
        /// <returns>Created <see cref="T:quadavan.Entities.Dtos.AssignRegionsDto" />.</returns>
        public override AssignRegionsDto Map(ApiDeviceAssignRegionsDto source)
        {
            var target = MapInternal(source);

            target.Id = source.DeviceId;
            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Entities.Dtos.AssignRegionsDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="ApiDeviceAssignRegionsDto"/> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Entities.Dtos.AssignRegionsDto" /> value.</param>
        public override void Map(ApiDeviceAssignRegionsDto source, AssignRegionsDto destination)
        {
            MapInternal(source, destination);
            destination.Id = source.DeviceId;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        private AssignRegionsDto MapInternal(ApiDeviceAssignRegionsDto source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new AssignRegionsDto
            {
                RegionIds = source.RegionIds
            };

            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(ApiDeviceAssignRegionsDto source, AssignRegionsDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.RegionIds = source.RegionIds;
        }
    }
}
