// Stand-in for the Abp.ZeroCore package (not served here): the tenant manager.
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Abp.Application.Editions;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Threading;
using Abp.UI;

namespace Abp.MultiTenancy
{
    public class AbpTenantManager<TTenant, TUser> : IDomainService
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        public IRepository<TTenant> TenantRepository { get; set; }

        public AbpEditionManager EditionManager { get; set; }

        public IQueryable<TTenant> Tenants => TenantRepository.GetAll();

        public AbpTenantManager(IRepository<TTenant> tenantRepository, AbpEditionManager editionManager)
        {
            TenantRepository = tenantRepository;
            EditionManager = editionManager;
        }

        public virtual async Task CreateAsync(TTenant tenant)
        {
            await ValidateTenantAsync(tenant);
            if (await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenant.TenancyName) != null)
            {
                // This message is fixed English text in this stub, where Abp.ZeroCore's manager
                // takes the "tenancy name taken" and "invalid tenancy name" texts from the AbpZero
                // localization source.
                throw new UserFriendlyException($"Tenancy name {tenant.TenancyName} is already taken.");
            }

            await TenantRepository.InsertAsync(tenant);
        }

        public virtual async Task UpdateAsync(TTenant tenant)
        {
            await ValidateTenantAsync(tenant);
            if (await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenant.TenancyName && t.Id != tenant.Id) != null)
            {
                throw new UserFriendlyException($"Tenancy name {tenant.TenancyName} is already taken.");
            }

            await TenantRepository.UpdateAsync(tenant);
        }

        public virtual Task<TTenant> FindByIdAsync(int id)
        {
            return TenantRepository.FirstOrDefaultAsync(id);
        }

        public virtual async Task<TTenant> GetByIdAsync(int id)
        {
            return await FindByIdAsync(id) ?? throw new AbpException("There is no tenant with id: " + id);
        }

        public virtual TTenant GetById(int id)
        {
            return AsyncHelper.RunSync(() => GetByIdAsync(id));
        }

        public virtual Task<TTenant> FindByTenancyNameAsync(string tenancyName)
        {
            return TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
        }

        public virtual Task DeleteAsync(TTenant tenant)
        {
            return TenantRepository.DeleteAsync(tenant);
        }

        protected virtual Task ValidateTenantAsync(TTenant tenant)
        {
            if (string.IsNullOrWhiteSpace(tenant.TenancyName) || !Regex.IsMatch(tenant.TenancyName, AbpTenantBase.TenancyNameRegex))
            {
                throw new UserFriendlyException("Tenancy name is not valid: " + tenant.TenancyName);
            }

            return Task.CompletedTask;
        }
    }
}
