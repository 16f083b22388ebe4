// Stand-in for the Abp.ZeroCore package (not served here): registering ABP Zero's Identity parts (services.AddAbpIdentity<...>()).
using System;
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpZeroServiceCollectionExtensions
    {
        /// <summary>
        /// ASP.NET Core Identity (AddIdentity: cookies, password hasher, validators, token providers) for ABP users and
        /// roles, with ABP's claim types, ABP Zero's stores, claims factory, sign-in manager and security stamp validator
        /// as defaults. The application's own managers and stores replace the defaults through the returned builder.
        /// </summary>
        public static AbpIdentityBuilder AddAbpIdentity<TTenant, TUser, TRole>(this IServiceCollection services, Action<IdentityOptions> setupAction = null)
            where TTenant : AbpTenant<TUser>
            where TRole : AbpRole<TUser>, new()
            where TUser : AbpUser<TUser>
        {
            services.AddIdentity<TUser, TRole>(options =>
            {
                options.ClaimsIdentity.UserIdClaimType = AbpClaimTypes.UserId;
                options.ClaimsIdentity.UserNameClaimType = AbpClaimTypes.UserName;
                options.ClaimsIdentity.RoleClaimType = AbpClaimTypes.Role;
                setupAction?.Invoke(options);
            });

            // One registration per Identity service, so that the application's replacements are the only ones.
            services.RemoveAll<UserManager<TUser>>();
            services.RemoveAll<RoleManager<TRole>>();
            services.RemoveAll<SignInManager<TUser>>();
            services.RemoveAll<IUserClaimsPrincipalFactory<TUser>>();
            services.RemoveAll<ISecurityStampValidator>();

            services.AddScoped<IUserStore<TUser>>(sp => ActivatorUtilities.CreateInstance<AbpUserStore<TRole, TUser>>(sp));
            services.AddScoped<IRoleStore<TRole>>(sp => ActivatorUtilities.CreateInstance<AbpRoleStore<TRole, TUser>>(sp));
            services.AddScoped<UserManager<TUser>>(sp => ActivatorUtilities.CreateInstance<AbpUserManager<TRole, TUser>>(sp));
            services.AddScoped<RoleManager<TRole>>(sp => ActivatorUtilities.CreateInstance<AbpRoleManager<TRole, TUser>>(sp));
            services.AddScoped<IUserClaimsPrincipalFactory<TUser>>(sp => ActivatorUtilities.CreateInstance<AbpUserClaimsPrincipalFactory<TUser, TRole>>(sp));
            services.AddScoped<SignInManager<TUser>>(sp => ActivatorUtilities.CreateInstance<AbpSignInManager<TTenant, TRole, TUser>>(sp));
            services.AddScoped<ISecurityStampValidator>(sp => ActivatorUtilities.CreateInstance<AbpSecurityStampValidator<TTenant, TRole, TUser>>(sp));

            // The ABP Zero base types resolve to whatever is registered for the Identity service.
            services.AddScoped(sp => (AbpUserStore<TRole, TUser>)sp.GetRequiredService<IUserStore<TUser>>());
            services.AddScoped(sp => (AbpRoleStore<TRole, TUser>)sp.GetRequiredService<IRoleStore<TRole>>());
            services.AddScoped(sp => (AbpUserManager<TRole, TUser>)sp.GetRequiredService<UserManager<TUser>>());
            services.AddScoped(sp => (AbpRoleManager<TRole, TUser>)sp.GetRequiredService<RoleManager<TRole>>());
            services.AddScoped(sp => (AbpUserClaimsPrincipalFactory<TUser, TRole>)sp.GetRequiredService<IUserClaimsPrincipalFactory<TUser>>());
            services.AddScoped(sp => (AbpSignInManager<TTenant, TRole, TUser>)sp.GetRequiredService<SignInManager<TUser>>());

            // This stub registers no tenant, edition or login manager and no permission checker,
            // while Abp.ZeroCore's AddAbpIdentity also registers AbpTenantManager,
            // AbpEditionManager and AbpLogInManager.
            return new AbpIdentityBuilder(services, typeof(TTenant), typeof(TUser), typeof(TRole));
        }
    }

    public class AbpIdentityBuilder : IdentityBuilder
    {
        public Type TenantType { get; }

        public AbpIdentityBuilder(IServiceCollection services, Type tenantType, Type userType, Type roleType)
            : base(userType, roleType, services)
        {
            TenantType = tenantType;
        }

        /// <summary>Registers <paramref name="implementationType"/> as the only implementation of <paramref name="serviceType"/> (and as itself).</summary>
        public AbpIdentityBuilder ReplaceScoped(Type serviceType, Type implementationType)
        {
            Services.RemoveAll(serviceType);
            if (serviceType == implementationType)
            {
                Services.AddScoped(serviceType);
                return this;
            }

            Services.RemoveAll(implementationType);
            Services.AddScoped(implementationType);
            Services.AddScoped(serviceType, sp => sp.GetRequiredService(implementationType));
            return this;
        }

        public override IdentityBuilder AddUserManager<TUserManager>()
        {
            return ReplaceScoped(typeof(UserManager<>).MakeGenericType(UserType), typeof(TUserManager));
        }

        public override IdentityBuilder AddRoleManager<TRoleManager>()
        {
            return ReplaceScoped(typeof(RoleManager<>).MakeGenericType(RoleType), typeof(TRoleManager));
        }

        public override IdentityBuilder AddUserStore<TStore>()
        {
            return ReplaceScoped(typeof(IUserStore<>).MakeGenericType(UserType), typeof(TStore));
        }

        public override IdentityBuilder AddRoleStore<TStore>()
        {
            return ReplaceScoped(typeof(IRoleStore<>).MakeGenericType(RoleType), typeof(TStore));
        }

        public override IdentityBuilder AddClaimsPrincipalFactory<TFactory>()
        {
            return ReplaceScoped(typeof(IUserClaimsPrincipalFactory<>).MakeGenericType(UserType), typeof(TFactory));
        }
    }

    /// <summary>The ABP Zero registrations, chainable after Identity's own builder methods.</summary>
    public static class AbpIdentityBuilderExtensions
    {
        private static AbpIdentityBuilder Abp(IdentityBuilder builder)
        {
            return builder as AbpIdentityBuilder ?? throw new System.InvalidOperationException("Call services.AddAbpIdentity<TTenant, TUser, TRole>() first.");
        }

        public static AbpIdentityBuilder AddAbpUserManager<TUserManager>(this IdentityBuilder builder) where TUserManager : class
        {
            return (AbpIdentityBuilder)builder.AddUserManager<TUserManager>();
        }

        public static AbpIdentityBuilder AddAbpRoleManager<TRoleManager>(this IdentityBuilder builder) where TRoleManager : class
        {
            return (AbpIdentityBuilder)builder.AddRoleManager<TRoleManager>();
        }

        public static AbpIdentityBuilder AddAbpUserStore<TStore>(this IdentityBuilder builder) where TStore : class
        {
            return (AbpIdentityBuilder)builder.AddUserStore<TStore>();
        }

        public static AbpIdentityBuilder AddAbpRoleStore<TStore>(this IdentityBuilder builder) where TStore : class
        {
            return (AbpIdentityBuilder)builder.AddRoleStore<TStore>();
        }

        public static AbpIdentityBuilder AddAbpUserClaimsPrincipalFactory<TFactory>(this IdentityBuilder builder) where TFactory : class
        {
            return (AbpIdentityBuilder)builder.AddClaimsPrincipalFactory<TFactory>();
        }

        public static AbpIdentityBuilder AddAbpSignInManager<TSignInManager>(this IdentityBuilder builder) where TSignInManager : class
        {
            return Abp(builder).ReplaceScoped(typeof(SignInManager<>).MakeGenericType(builder.UserType), typeof(TSignInManager));
        }

        public static AbpIdentityBuilder AddAbpSecurityStampValidator<TValidator>(this IdentityBuilder builder) where TValidator : class, ISecurityStampValidator
        {
            return Abp(builder).ReplaceScoped(typeof(ISecurityStampValidator), typeof(TValidator));
        }

        public static AbpIdentityBuilder AddAbpLogInManager<TLogInManager>(this IdentityBuilder builder) where TLogInManager : class
        {
            return Abp(builder).ReplaceScoped(typeof(AbpLogInManager<,,>).MakeGenericType(Abp(builder).TenantType, builder.RoleType, builder.UserType), typeof(TLogInManager));
        }

        public static AbpIdentityBuilder AddAbpTenantManager<TTenantManager>(this IdentityBuilder builder) where TTenantManager : class
        {
            return Abp(builder).ReplaceScoped(typeof(AbpTenantManager<,>).MakeGenericType(Abp(builder).TenantType, builder.UserType), typeof(TTenantManager));
        }

        public static AbpIdentityBuilder AddAbpEditionManager<TEditionManager>(this IdentityBuilder builder) where TEditionManager : class
        {
            return Abp(builder).ReplaceScoped(typeof(AbpEditionManager), typeof(TEditionManager));
        }

        /// <summary>The application's IPermissionChecker (ABP's default refuses nothing and grants nothing).</summary>
        public static AbpIdentityBuilder AddPermissionChecker<TPermissionChecker>(this IdentityBuilder builder) where TPermissionChecker : class, IPermissionChecker
        {
            builder.Services.RemoveAll<IPermissionChecker>();
            builder.Services.AddTransient<IPermissionChecker, TPermissionChecker>();
            builder.Services.TryAddTransient<TPermissionChecker>();
            return Abp(builder);
        }

        public static AbpIdentityBuilder AddFeatureValueStore<TFeatureValueStore>(this IdentityBuilder builder) where TFeatureValueStore : class, IFeatureValueStore
        {
            builder.Services.RemoveAll<IFeatureValueStore>();
            builder.Services.AddTransient<IFeatureValueStore, TFeatureValueStore>();
            builder.Services.TryAddTransient<TFeatureValueStore>();
            return Abp(builder);
        }
    }
}
