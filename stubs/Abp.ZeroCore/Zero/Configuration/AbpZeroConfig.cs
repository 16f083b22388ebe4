// Stand-in for the Abp.ZeroCore package (not served here): Configuration.Modules.Zero().
using System;
using System.Collections.Generic;
using Abp.Configuration.Startup;
using Abp.MultiTenancy;

namespace Abp.Zero.Configuration
{
    /// <summary>
    /// This stub has no UserManagement property, unlike ABP's IAbpZeroConfig.
    /// </summary>
    public interface IAbpZeroConfig
    {
        IRoleManagementConfig RoleManagement { get; }

        IAbpZeroEntityTypes EntityTypes { get; }

        ILanguageManagementConfig LanguageManagement { get; }
    }

    public class AbpZeroConfig : IAbpZeroConfig
    {
        public IRoleManagementConfig RoleManagement { get; }

        public IAbpZeroEntityTypes EntityTypes { get; }

        public ILanguageManagementConfig LanguageManagement { get; }

        public AbpZeroConfig(IRoleManagementConfig roleManagementConfig, IAbpZeroEntityTypes entityTypes, ILanguageManagementConfig languageManagement)
        {
            RoleManagement = roleManagementConfig;
            EntityTypes = entityTypes;
            LanguageManagement = languageManagement;
        }
    }

    /// <summary>The static roles: made for each tenant (or the host) and never deleted.</summary>
    public interface IRoleManagementConfig
    {
        List<StaticRoleDefinition> StaticRoles { get; }
    }

    public class RoleManagementConfig : IRoleManagementConfig
    {
        public List<StaticRoleDefinition> StaticRoles { get; } = new List<StaticRoleDefinition>();
    }

    public class StaticRoleDefinition
    {
        public string RoleName { get; }

        public string RoleDisplayName { get; }

        public MultiTenancySides Side { get; }

        /// <summary>When true, the role has every permission that is not prohibited for it in AbpPermissions.</summary>
        public bool GrantAllPermissionsByDefault { get; set; }

        public List<string> GrantedPermissions { get; } = new List<string>();

        public StaticRoleDefinition(string roleName, MultiTenancySides side, bool grantAllPermissionsByDefault = false)
            : this(roleName, roleName, side, grantAllPermissionsByDefault)
        {
        }

        public StaticRoleDefinition(string roleName, string roleDisplayName, MultiTenancySides side, bool grantAllPermissionsByDefault = false)
        {
            RoleName = roleName;
            RoleDisplayName = roleDisplayName;
            Side = side;
            GrantAllPermissionsByDefault = grantAllPermissionsByDefault;
        }

        public virtual bool IsGrantedByDefault(Abp.Authorization.Permission permission)
        {
            return GrantAllPermissionsByDefault || GrantedPermissions.Contains(permission.Name);
        }
    }

    /// <summary>The entity types of the application (set by its Core module).</summary>
    public interface IAbpZeroEntityTypes
    {
        Type User { get; set; }

        Type Role { get; set; }

        Type Tenant { get; set; }
    }

    /// <summary>
    /// In this stub the setters accept any type. ABP's setters throw when User, Role or Tenant does
    /// not derive from AbpUserBase, AbpRoleBase or AbpTenantBase.
    /// </summary>
    public class AbpZeroEntityTypes : IAbpZeroEntityTypes
    {
        public Type User { get; set; }

        public Type Role { get; set; }

        public Type Tenant { get; set; }
    }

    public interface ILanguageManagementConfig
    {
        bool IsDbLocalizationEnabled { get; }

        /// <summary>The languages offered come from AbpLanguages (host rows plus the current tenant's) instead of the configuration.</summary>
        void EnableDbLocalization();
    }

    public class LanguageManagementConfig : ILanguageManagementConfig
    {
        private readonly IAbpStartupConfiguration _configuration;

        public bool IsDbLocalizationEnabled { get; private set; }

        public LanguageManagementConfig(IAbpStartupConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void EnableDbLocalization()
        {
            IsDbLocalizationEnabled = true;
            _configuration.ReplaceService(typeof(Abp.Localization.ILanguageProvider), () =>
                _configuration.IocManager.Register<Abp.Localization.ILanguageProvider, Abp.Localization.ApplicationLanguageProvider>(Abp.Dependency.DependencyLifeStyle.Transient));
        }
    }

    public static class ModuleZeroConfigurationExtensions
    {
        public static IAbpZeroConfig Zero(this IModuleConfigurations moduleConfigurations)
        {
            return moduleConfigurations.AbpConfiguration.Get<IAbpZeroConfig>();
        }
    }
}
