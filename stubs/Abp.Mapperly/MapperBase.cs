// Stand-in for the Abp.Mapperly package (not served here): the base of the [Mapper] classes; Riok.Mapperly generates the overriding partial methods.
namespace Abp.Mapperly
{
    public abstract class MapperBase<TSource, TDestination>
    {
        /// <summary>Maps <paramref name="source"/> to a new <typeparamref name="TDestination"/>.</summary>
        public abstract TDestination Map(TSource source);

        /// <summary>Maps <paramref name="source"/> onto an existing <paramref name="destination"/>.</summary>
        public abstract void Map(TSource source, TDestination destination);
    }
}
