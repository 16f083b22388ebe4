/*
 * Sets up ASP.NET Core Identity on ABP's multi-tenant model at startup. It adds logging, then the
 * Tenant, User and Role types with the application's own managers, stores, sign-in classes,
 * security stamp validator, claims factory, permission checker and feature value store, and last
 * the default token providers.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Editions;
using quadavan.Features;
using quadavan.MultiTenancy;

namespace quadavan.Identity
{
    public static class IdentityRegistrar
    {
        /// <summary>
        /// Registers ASP.NET Core Identity with the application's user, role and tenant managers and stores.
        /// </summary>
        public static IdentityBuilder Register(IServiceCollection services)
        {
            // Logging is registered first because the sign-in manager registered below takes an
            // ILogger from the container.
            services.AddLogging();

            // Returns the IdentityBuilder, so the caller can chain further Identity setup onto it.
            return services.AddAbpIdentity<Tenant, User, Role>()
                .AddAbpTenantManager<TenantManager>()
                .AddAbpUserManager<UserManager>()
                .AddAbpRoleManager<RoleManager>()
                .AddAbpEditionManager<EditionManager>()
                .AddAbpUserStore<UserStore>()
                .AddAbpRoleStore<RoleStore>()
                .AddAbpLogInManager<LogInManager>()
                .AddAbpSignInManager<SignInManager>()
                .AddAbpSecurityStampValidator<SecurityStampValidator>()
                .AddAbpUserClaimsPrincipalFactory<UserClaimsPrincipalFactory>()
                .AddPermissionChecker<PermissionChecker>()
                .AddFeatureValueStore<FeatureValueStore>()
                .AddDefaultTokenProviders();
        }
    }
}
