// Stand-in for the Abp.ZeroCore.EntityFrameworkCore package (not served here): the DbContext of ABP Zero's users, roles, permissions, settings and languages.
using Abp.Auditing;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.EntityFrameworkCore;
using Abp.Localization;
using Abp.Notifications;
using Abp.Organizations;
using Abp.Webhooks;
using Microsoft.EntityFrameworkCore;

namespace Abp.Zero.EntityFrameworkCore
{
    /// <summary>
    /// The Zero tables (AbpUsers, AbpRoles, AbpUserRoles, AbpPermissions, AbpSettings, notifications, webhook events, ...). A derived context that
    /// overrides OnModelCreating must call base.OnModelCreating(modelBuilder).
    /// </summary>
    public abstract class AbpZeroCommonDbContext<TRole, TUser, TSelf> : AbpDbContext
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
        where TSelf : AbpZeroCommonDbContext<TRole, TUser, TSelf>
    {
        /// <summary>
        /// Unlike ABP's context, this stub declares no DbSets for role claims, user tokens, user
        /// login attempts or entity change sets.
        /// </summary>
        public virtual DbSet<TUser> Users { get; set; }

        public virtual DbSet<TRole> Roles { get; set; }

        public virtual DbSet<UserRole> UserRoles { get; set; }

        public virtual DbSet<UserLogin> UserLogins { get; set; }

        public virtual DbSet<UserClaim> UserClaims { get; set; }

        public virtual DbSet<UserAccount> UserAccounts { get; set; }

        /// <summary>Role and user permission rows together (AbpPermissions; Discriminator tells them apart).</summary>
        public virtual DbSet<PermissionSetting> Permissions { get; set; }

        public virtual DbSet<RolePermissionSetting> RolePermissions { get; set; }

        public virtual DbSet<UserPermissionSetting> UserPermissions { get; set; }

        public virtual DbSet<Setting> Settings { get; set; }

        public virtual DbSet<ApplicationLanguage> Languages { get; set; }

        public virtual DbSet<ApplicationLanguageText> LanguageTexts { get; set; }

        public virtual DbSet<OrganizationUnit> OrganizationUnits { get; set; }

        public virtual DbSet<UserOrganizationUnit> UserOrganizationUnits { get; set; }

        public virtual DbSet<OrganizationUnitRole> OrganizationUnitRoles { get; set; }

        public virtual DbSet<NotificationInfo> Notifications { get; set; }

        public virtual DbSet<TenantNotificationInfo> TenantNotifications { get; set; }

        public virtual DbSet<UserNotificationInfo> UserNotifications { get; set; }

        public virtual DbSet<NotificationSubscriptionInfo> NotificationSubscriptions { get; set; }

        public virtual DbSet<WebhookEvent> WebhookEvents { get; set; }

        public virtual DbSet<AuditLog> AuditLogs { get; set; }

        protected AbpZeroCommonDbContext(DbContextOptions<TSelf> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<TUser>(b =>
            {
                b.ToTable("AbpUsers");
                b.HasIndex(u => new { u.TenantId, u.NormalizedUserName });
                b.HasIndex(u => new { u.TenantId, u.NormalizedEmailAddress });
            });

            modelBuilder.Entity<TRole>(b =>
            {
                b.ToTable("AbpRoles");
                b.HasIndex(r => new { r.TenantId, r.NormalizedName });
            });

            modelBuilder.Entity<UserRole>(b =>
            {
                b.HasIndex(ur => new { ur.TenantId, ur.UserId });
                b.HasIndex(ur => new { ur.TenantId, ur.RoleId });
            });

            modelBuilder.Entity<PermissionSetting>(b =>
            {
                b.ToTable("AbpPermissions");
                b.HasDiscriminator<string>("Discriminator")
                    .HasValue<RolePermissionSetting>(nameof(RolePermissionSetting))
                    .HasValue<UserPermissionSetting>(nameof(UserPermissionSetting));
                b.HasIndex(p => new { p.TenantId, p.Name });
            });

            modelBuilder.Entity<RolePermissionSetting>().HasIndex(p => new { p.TenantId, p.RoleId });
            modelBuilder.Entity<UserPermissionSetting>().HasIndex(p => new { p.TenantId, p.UserId });

            modelBuilder.Entity<TRole>().HasMany(r => r.Permissions).WithOne().HasForeignKey(p => p.RoleId);
            modelBuilder.Entity<TUser>().HasMany(u => u.Permissions).WithOne().HasForeignKey(p => p.UserId);
            modelBuilder.Entity<TUser>().HasMany(u => u.Roles).WithOne().HasForeignKey(ur => ur.UserId);
            modelBuilder.Entity<TUser>().HasMany(u => u.Logins).WithOne().HasForeignKey(l => l.UserId);
            modelBuilder.Entity<TUser>().HasMany(u => u.Claims).WithOne().HasForeignKey(c => c.UserId);

            modelBuilder.Entity<Setting>(b =>
            {
                b.ToTable("AbpSettings");
                b.HasIndex(s => new { s.TenantId, s.Name, s.UserId }).IsUnique();
            });

            modelBuilder.Entity<ApplicationLanguage>().HasIndex(l => new { l.TenantId, l.Name });
            modelBuilder.Entity<ApplicationLanguageText>().HasIndex(t => new { t.TenantId, t.Source, t.LanguageName, t.Key });
            modelBuilder.Entity<OrganizationUnit>().HasIndex(o => new { o.TenantId, o.Code });
            modelBuilder.Entity<NotificationSubscriptionInfo>(b =>
            {
                b.ToTable("AbpNotificationSubscriptions");
                b.HasIndex(n => new { n.NotificationName, n.EntityTypeName, n.EntityId, n.UserId });
            });
            modelBuilder.Entity<NotificationInfo>().ToTable("AbpNotifications");
            modelBuilder.Entity<TenantNotificationInfo>(b =>
            {
                b.ToTable("AbpTenantNotifications");
                b.HasIndex(n => new { n.TenantId });
            });
            modelBuilder.Entity<UserNotificationInfo>(b =>
            {
                b.ToTable("AbpUserNotifications");
                b.HasIndex(n => new { n.UserId, n.State, n.CreationTime });
            });
            modelBuilder.Entity<WebhookEvent>().ToTable("AbpWebhookEvents");
            modelBuilder.Entity<AuditLog>().HasIndex(a => new { a.TenantId, a.ExecutionTime });
        }
    }
}
