// Stand-in for the Abp.ZeroCore.EntityFrameworkCore package (not served here): the DbContext of ABP Zero with tenants and editions.
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Abp.Zero.EntityFrameworkCore
{
    /// <summary>AbpZeroCommonDbContext plus AbpTenants, AbpEditions and AbpFeatures (edition and tenant feature values, Discriminator).</summary>
    public abstract class AbpZeroDbContext<TTenant, TRole, TUser, TSelf> : AbpZeroCommonDbContext<TRole, TUser, TSelf>
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
        where TSelf : AbpZeroDbContext<TTenant, TRole, TUser, TSelf>
    {
        public virtual DbSet<TTenant> Tenants { get; set; }

        public virtual DbSet<Edition> Editions { get; set; }

        public virtual DbSet<FeatureSetting> FeatureSettings { get; set; }

        public virtual DbSet<EditionFeatureSetting> EditionFeatureSettings { get; set; }

        public virtual DbSet<TenantFeatureSetting> TenantFeatureSettings { get; set; }

        protected AbpZeroDbContext(DbContextOptions<TSelf> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<TTenant>(b =>
            {
                b.ToTable("AbpTenants");
                b.HasIndex(t => t.TenancyName);
            });

            modelBuilder.Entity<FeatureSetting>(b =>
            {
                b.ToTable("AbpFeatures");
                b.HasDiscriminator<string>("Discriminator")
                    .HasValue<EditionFeatureSetting>(nameof(EditionFeatureSetting))
                    .HasValue<TenantFeatureSetting>(nameof(TenantFeatureSetting));
                b.HasIndex(f => new { f.TenantId, f.Name });
            });

            modelBuilder.Entity<EditionFeatureSetting>().HasIndex(f => new { f.EditionId, f.Name });
        }
    }
}
