/*
 * Turns a CardHolderEdit into a CardHolder entity, either as a new object or by writing onto an
 * existing one. Each public Map forwards to a partial method whose body Mapperly supplies.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CardHolderEditToCardHolderMapper : MapperBase<CardHolderEdit, CardHolder>
    {
        public override CardHolder Map(CardHolderEdit source)
        {
            return MapInternal(source);
        }

        public override void Map(CardHolderEdit source, CardHolder destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Id is paired explicitly only on this new-object path. The in-place overload below relies
        /// on Mapperly matching Id by name.
        /// </summary>
        [MapProperty(nameof(CardHolderEdit.Id), nameof(CardHolder.Id))]
        private partial CardHolder MapInternal(CardHolderEdit source);

        private partial void MapInternal(CardHolderEdit source, CardHolder destination);
    }
}
