/*
 * Copies a CardHolder entity into a CardHolderEdit DTO, either fresh or in place. The public
 * overloads delegate to partial methods that Mapperly implements from matching property names.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CardHolderToCardHolderEditMapper : MapperBase<CardHolder, CardHolderEdit>
    {
        public override CardHolderEdit Map(CardHolder source)
        {
            return MapInternal(source);
        }

        public override void Map(CardHolder source, CardHolderEdit destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// The explicit Id pairing applies only to the new-object path. The in-place overload
        /// matches Id by name.
        /// </summary>
        [MapProperty(nameof(CardHolder.Id), nameof(CardHolderEdit.Id))]
        private partial CardHolderEdit MapInternal(CardHolder source);

        private partial void MapInternal(CardHolder source, CardHolderEdit destination);
    }
}
