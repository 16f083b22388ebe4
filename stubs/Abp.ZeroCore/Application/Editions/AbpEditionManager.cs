// Stand-in for the Abp.ZeroCore package (not served here): the edition manager.
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.UI;

namespace Abp.Application.Editions
{
    /// <summary>
    /// This stub only creates, finds and deletes editions; ABP's edition manager also reads and
    /// sets the feature values of an edition.
    /// </summary>
    public class AbpEditionManager : IDomainService
    {
        protected IRepository<Edition> EditionRepository { get; }

        protected IRepository<EditionFeatureSetting, long> EditionFeatureRepository { get; }

        public IQueryable<Edition> Editions => EditionRepository.GetAll();

        public AbpEditionManager(IRepository<Edition> editionRepository, IRepository<EditionFeatureSetting, long> editionFeatureRepository)
        {
            EditionRepository = editionRepository;
            EditionFeatureRepository = editionFeatureRepository;
        }

        public virtual Task CreateAsync(Edition edition)
        {
            return EditionRepository.InsertAsync(edition);
        }

        public virtual Task<Edition> FindByNameAsync(string name)
        {
            return EditionRepository.FirstOrDefaultAsync(e => e.Name == name);
        }

        public virtual Task<Edition> FindByIdAsync(int id)
        {
            return EditionRepository.FirstOrDefaultAsync(id);
        }

        public virtual async Task<Edition> GetByIdAsync(int id)
        {
            return await EditionRepository.FirstOrDefaultAsync(id)
                   ?? throw new UserFriendlyException("There is no edition with id: " + id);
        }

        public virtual Task DeleteAsync(Edition edition)
        {
            return EditionRepository.DeleteAsync(edition);
        }
    }
}
