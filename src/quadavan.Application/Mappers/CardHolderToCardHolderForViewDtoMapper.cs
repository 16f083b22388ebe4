/*
 * Builds a CardHolderForViewDto from a CardHolder and flattens the related Department into a
 * single name field. Both public overloads forward to Mapperly partial methods, and each one
 * carries the same nested mapping.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CardHolderToCardHolderForViewDtoMapper : MapperBase<CardHolder, CardHolderForViewDto>
    {
        public override CardHolderForViewDto Map(CardHolder source)
        {
            return MapInternal(source);
        }

        public override void Map(CardHolder source, CardHolderForViewDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// The nested path reads source.Department.Name into DepartmentName, so a holder whose
        /// department is named Sales gets DepartmentName Sales. All other properties pair by
        /// matching names.
        /// </summary>
        [MapProperty(nameof(CardHolder.Id), nameof(CardHolderForViewDto.Id))]
        [MapProperty(new[] { nameof(CardHolder.Department), nameof(Department.Name) }, nameof(CardHolderForViewDto.DepartmentName))]
        private partial CardHolderForViewDto MapInternal(CardHolder source);

        /// <summary>
        /// The Department.Name mapping is repeated here because Mapperly reads attributes per
        /// method, so the update overload does not inherit them from the other one.
        /// </summary>
        [MapProperty(new[] { nameof(CardHolder.Department), nameof(Department.Name) }, nameof(CardHolderForViewDto.DepartmentName))]
        private partial void MapInternal(CardHolder source, CardHolderForViewDto destination);
    }
}
