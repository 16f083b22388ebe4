/*
 * Starts the project's EF Core module on a PostgreSQL test database and checks persistence and the
 * host seed. A static Lazy rebuilds the database from the model on first use. Each test instance
 * then starts its own ABP bootstrapper, which seeds the host, and disposes it afterwards. The test
 * module points the module at the test connection string, both through the default connection
 * setting and through an in-memory configuration accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Modules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using quadavan.Configuration;
using quadavan.Authorization.Roles;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Core
{
    /// <summary>
    /// Runs the project's EF Core module on the local PostgreSQL (database quadavan_tests).
    /// </summary>
    public class EntityFrameworkCoreTests : IDisposable
    {
        /// <summary>
        /// The same connection string feeds the database builder, the module's default connection,
        /// and the configuration accessor below.
        /// </summary>
        public const string ConnectionString = "Host=localhost;Database=quadavan_tests;Username=quadavan;Password=quadavan";

        /// <summary>
        /// Once per run, the test database is made anew from the current model (the module seeds only
        /// a database that exists).
        /// </summary>
        private static readonly Lazy<bool> DatabaseMade = new Lazy<bool>(() =>
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using (var context = new quadavanDbContext(builder.Options))
            {
                // Dropping the database first means each run starts from the current model with no
                // rows left from an earlier run.
                context.Database.EnsureDeleted();
                context.Database.EnsureModelCreated();
            }

            return true;
        });

        private readonly AbpBootstrapper _bootstrapper;

        public EntityFrameworkCoreTests()
        {
            // The configurer reads this static setting, so it must be set before DatabaseMade
            // builds its options.
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            // Reading Value runs the rebuild only on first access. Lazy<bool> defaults to
            // thread-safe single execution, so later instances reuse the database. It comes before
            // Initialize so the seed finds a database.
            _ = DatabaseMade.Value;

            // The EF Core module runs the host seed when it starts.
            _bootstrapper = AbpBootstrapper.Create<EntityFrameworkCoreTestModule>(options => options.IocManager = new IocManager());
            _bootstrapper.Initialize();
        }

        public void Dispose()
        {
            _bootstrapper.Dispose();
        }

        [Fact]
        public void Device_with_its_config_is_saved_and_read_back()
        {
            var unitOfWorkManager = _bootstrapper.IocManager.Resolve<IUnitOfWorkManager>();
            var deviceRepository = _bootstrapper.IocManager.Resolve<IRepository<Device>>();
            // The random third part, from 1 to int.MaxValue - 1, gives this device its own uid.
            var uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, Random.Shared.Next(1, int.MaxValue));
            int deviceId;

            using (var uow = unitOfWorkManager.Begin())
            {
                deviceId = deviceRepository.InsertAndGetId(new Device
                {
                    Type = DeviceType.Controller,
                    DeviceUid = uid,
                    Name = "Controller under test",
                    Address = 7,
                    DeviceConfigs = new List<DeviceConfig> { new DeviceConfig { SubType = 2, ConfigData = "{\"Version\":1}" } }
                });
                // The insert is committed here, and the read below runs in a separate unit of
                // work.
                uow.Complete();
            }

            using (var uow = unitOfWorkManager.Begin())
            {
                // GetAllIncluding loads DeviceConfigs in the same query, so the single config can
                // be checked.
                var device = deviceRepository.GetAllIncluding(d => d.DeviceConfigs).Single(d => d.Id == deviceId);
                Assert.Equal(uid, device.DeviceUid);
                Assert.Equal(DeviceType.Controller, device.Type);
                var config = Assert.Single(device.DeviceConfigs);
                Assert.Equal(2, config.SubType);
                Assert.Equal("{\"Version\":1}", config.ConfigData);
                uow.Complete();
            }
        }

        [Fact]
        public void Host_seed_creates_default_tenant_admin_and_roles_with_permissions()
        {
            var unitOfWorkManager = _bootstrapper.IocManager.Resolve<IUnitOfWorkManager>();
            using (var uow = unitOfWorkManager.Begin())
            {
                var context = unitOfWorkManager.Current.GetDbContext<quadavanDbContext>();
                // IgnoreQueryFilters lifts ABP's tenant and soft-delete filters, so the tenant's
                // and the host's rows are visible without a session tenant.
                var tenant = context.Tenants.IgnoreQueryFilters().Single(t => t.TenancyName == "Default");
                var adminRole = context.Roles.IgnoreQueryFilters().Single(r => r.TenantId == tenant.Id && r.Name == StaticRoleNames.Tenants.Admin);
                Assert.True(context.Roles.IgnoreQueryFilters().Any(r => r.TenantId == tenant.Id && r.Name == StaticRoleNames.Tenants.User));
                // The host admin role is the one with no tenant, so TenantId is null.
                Assert.True(context.Roles.IgnoreQueryFilters().Any(r => r.TenantId == null && r.Name == StaticRoleNames.Host.Admin));

                // The seeded tenant admin must hold the tenant admin role and that role must be
                // granted the Pages permission.
                var admin = context.Users.IgnoreQueryFilters().Single(u => u.TenantId == tenant.Id && u.UserName == "admin");
                Assert.True(context.UserRoles.IgnoreQueryFilters().Any(ur => ur.UserId == admin.Id && ur.RoleId == adminRole.Id));
                Assert.True(context.RolePermissions.IgnoreQueryFilters().Any(p => p.RoleId == adminRole.Id && p.Name == "Pages" && p.IsGranted));

                // The tenant's own defaults: a default department and site.
                Assert.True(context.Departments.IgnoreQueryFilters().Any(d => d.TenantId == tenant.Id && d.Name == "Default"));
                // The site check only requires a non-deleted site for the tenant, whatever its
                // name.
                Assert.True(context.Sites.IgnoreQueryFilters().Any(s => s.TenantId == tenant.Id && !s.IsDeleted));
                uow.Complete();
            }
        }
    }

    /// <summary>
    /// The settings the module reads at start: the connection string of the test database.
    /// </summary>
    public class TestAppConfigurationAccessor : IAppConfigurationAccessor
    {
        /// <summary>
        /// An in-memory configuration holding only the default connection string.
        /// </summary>
        public IConfigurationRoot Configuration { get; } = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:Default"] = EntityFrameworkCoreTests.ConnectionString })
            .Build();
    }

    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class EntityFrameworkCoreTestModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = EntityFrameworkCoreTests.ConnectionString;
            // Registered in PreInitialize, so the accessor can be resolved once the modules
            // initialize and read their settings.
            IocManager.Register<IAppConfigurationAccessor, TestAppConfigurationAccessor>();
        }

        public override void Initialize()
        {
            // Registers this assembly's conventional classes in the container.
            IocManager.RegisterAssemblyByConvention(typeof(EntityFrameworkCoreTestModule).Assembly);
        }
    }
}
