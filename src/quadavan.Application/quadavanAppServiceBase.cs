/*
 * Base for application services that sets their localization source and offers helpers to load the
 * signed-in user and tenant and to check Identity results. The user and tenant lookups take their
 * ids from AbpSession and go through the UserManager and TenantManager properties.
 */
using System;
using Abp.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Abp.Application.Services;
using Abp.IdentityFramework;
using Abp.Runtime.Session;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;

namespace quadavan;

/// <summary>
/// Localized messages in derived services are read from the "quadavan" source.
/// </summary>
public abstract class quadavanAppServiceBase : ApplicationService
{
    public TenantManager TenantManager { get; set; }

    public UserManager UserManager { get; set; }

    protected quadavanAppServiceBase()
    {
        LocalizationSourceName = "quadavan";
    }

    protected virtual async Task<User> GetCurrentUserAsync()
    {
        var user = await UserManager.FindByIdAsync(AbpSession.GetUserId().ToString());
        // A session user id with no matching user raises an exception, so callers never receive
        // null.
        if (user == null)
        {
            throw new Exception("There is no current user!");
        }

        return user;
    }

    protected virtual User GetCurrentUser()
    {
        // Blocks the calling thread until the async lookup completes.
        return AsyncHelper.RunSync(GetCurrentUserAsync);
    }

    protected virtual Task<Tenant> GetCurrentTenantAsync()
    {
        // Runs the tenant lookup with the unit of work's tenant id set to null.
        using (CurrentUnitOfWork.SetTenantId(null))
        {
            return TenantManager.GetByIdAsync(AbpSession.GetTenantId());
        }
    }

    protected virtual Tenant GetCurrentTenant()
    {
        using (CurrentUnitOfWork.SetTenantId(null))
        {
            return TenantManager.GetById(AbpSession.GetTenantId());
        }
    }

    protected virtual void CheckErrors(IdentityResult identityResult)
    {
        identityResult.CheckErrors(LocalizationManager);
    }
}
