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
    /// Mapper for mapping source to <see cref="T:quadavan.Entities.Dtos.ApiCustomFieldDto"/>.
    /// </summary>
    public class CustomFieldDtoToApiCustomFieldDtoMapper : MapperBase<CustomFieldDto, ApiCustomFieldDto>
    {
        /// <summary>
        /// Map <see cref="CustomFieldDto"/> to a new <see cref="T:quadavan.Entities.Dtos.ApiCustomFieldDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="CustomFieldDto"/> value.</param>
        /// <returns>Created <see cref="T:quadavan.Entities.Dtos.ApiCustomFieldDto" />.</returns>
        public override ApiCustomFieldDto Map(CustomFieldDto source)
        {
            return MapInternal(source);
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Entities.Dtos.ApiCustomFieldDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="CustomFieldDto"/> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Entities.Dtos.ApiCustomFieldDto" /> value.</param>
        public override void Map(CustomFieldDto source, ApiCustomFieldDto destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        private ApiCustomFieldDto MapInternal(CustomFieldDto source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new ApiCustomFieldDto
            {
                Id = source.Id,
                CustomType = source.CustomType,
                TranslatedResText = source.TranslatedResText
            };

            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(CustomFieldDto source, ApiCustomFieldDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.CustomType = source.CustomType;
            destination.TranslatedResText = source.TranslatedResText;
        }
    }
}
