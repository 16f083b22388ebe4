/*
 * Turns an ApiCardHolderEdit into a CardHolderEdit. Mapperly generates the bodies of the two
 * partial MapInternal methods from matching property names, and the public Map overrides only
 * forward to them, so any custom conversion logic would belong in those overrides.
 */
using Riok.Mapperly.Abstractions;
using Abp.Dependency;
using Abp.Collections.Extensions;
using Abp.Extensions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ApiCardHolderEditToCardHolderEditMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.ApiCardHolderEdit, quadavan.Entities.Dtos.CardHolderEdit>
    {
        private partial quadavan.Entities.Dtos.CardHolderEdit MapInternal (quadavan.Entities.Dtos.ApiCardHolderEdit source);
        /// <summary>
        /// Writes into an existing CardHolderEdit instead of allocating a new one.
        /// </summary>
        private partial void MapInternal (quadavan.Entities.Dtos.ApiCardHolderEdit source, quadavan.Entities.Dtos.CardHolderEdit destination);
        public override quadavan.Entities.Dtos.CardHolderEdit Map (quadavan.Entities.Dtos.ApiCardHolderEdit source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.ApiCardHolderEdit source, quadavan.Entities.Dtos.CardHolderEdit destination)
        {
            MapInternal(source, destination);
        }
    }
}
