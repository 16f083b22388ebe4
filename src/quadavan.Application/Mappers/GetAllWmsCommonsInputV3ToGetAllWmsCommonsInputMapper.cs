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
    /// Mapper for mapping source to <see cref="T:quadavan.Entities.Dtos.GetAllWmsCommonsInput"/>.
    /// </summary>
    public class GetAllWmsCommonsInputV3ToGetAllWmsCommonsInputMapper : MapperBase<GetAllWmsCommonsInputV3, GetAllWmsCommonsInput>
    {
        /// <summary>
        /// Map <see cref="GetAllWmsCommonsInputV3"/> to a new <see cref="T:quadavan.Entities.Dtos.GetAllWmsCommonsInput" />.
        /// </summary>
        /// <param name="source">Source <see cref="GetAllWmsCommonsInputV3"/> value.</param>
        /// <returns>Created <see cref="T:quadavan.Entities.Dtos.GetAllWmsCommonsInput" />.</returns>
        public override GetAllWmsCommonsInput Map(GetAllWmsCommonsInputV3 source)
        {
            return MapInternal(source);
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Entities.Dtos.GetAllWmsCommonsInput" />.
        /// </summary>
        /// <param name="source">Source <see cref="GetAllWmsCommonsInputV3"/> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Entities.Dtos.GetAllWmsCommonsInput" /> value.</param>
        public override void Map(GetAllWmsCommonsInputV3 source, GetAllWmsCommonsInput destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        private GetAllWmsCommonsInput MapInternal(GetAllWmsCommonsInputV3 source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new GetAllWmsCommonsInput
            {
                Filter = source.Filter,
                Sorting = source.Sorting,
                SkipCount = source.SkipCount,
                MaxResultCount = source.MaxResultCount
            };

            return target;
        }
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(GetAllWmsCommonsInputV3 source, GetAllWmsCommonsInput destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Filter = source.Filter;
            destination.Sorting = source.Sorting;
            destination.SkipCount = source.SkipCount;
            destination.MaxResultCount = source.MaxResultCount;
        }
    }
}
