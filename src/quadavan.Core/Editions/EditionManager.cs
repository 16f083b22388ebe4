/*
 * ABP's edition manager over the edition and edition-feature repositories, plus the constant
 * edition name "Standard".
 */
using Abp.Application.Editions;
using Abp.Domain.Repositories;

namespace quadavan.Editions
{
    public class EditionManager : AbpEditionManager
    {
        public const string DefaultEditionName = "Standard";

        public EditionManager(
            IRepository<Edition> editionRepository,
            IRepository<EditionFeatureSetting, long> editionFeatureRepository)
            : base(editionRepository, editionFeatureRepository)
        {
        }
    }
}
