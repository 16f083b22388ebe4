using System;
using System.IO;
using System.Text.Json;
using System.Linq;
using Abp;
using Abp.Authorization.Users;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Castle.Windsor.MsDependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using quadavan.EntityFrameworkCore;
using quadavan.Identity;
using quadavan.Migrations.Seed;
using quadavan.Services;
using Xunit;

namespace quadavan.Tests.Application
{
    [CollectionDefinition(Name)]
    public class ApplicationDatabaseCollection
    {
        public const string Name = "Application database";
    }

    /// <summary>
    /// Starts quadavanApplicationModule (and with it the services, EF Core and Core modules) on the local
    /// PostgreSQL (database quadavan_app_tests), seeds it, and signs in as the seeded tenant's admin
    /// (TenantId 1) through a session the test controls. The app services are resolved as the module
    /// registers them.
    /// </summary>
    public abstract class ApplicationTestBase : IDisposable
    {
        public const string ConnectionString = "Host=localhost;Database=quadavan_app_tests;Username=quadavan;Password=quadavan";

        protected readonly AbpBootstrapper Bootstrapper;

        protected TestAbpSession Session => (TestAbpSession)Resolve<IAbpSession>();

        protected ApplicationTestBase()
        {
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            // the services' own contexts (quadavanServiceDbContext) read the connection string from the settings files
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "ApplicationTests");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.ApplicationTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = ConnectionString } }));
            Bootstrapper = AbpBootstrapper.Create<ApplicationTestModule>(options => options.IocManager = new IocManager());
            Bootstrapper.Initialize();

            _ = DatabaseMade.Value;
            SeedHelper.SeedHostDb(Bootstrapper.IocManager);

            Session.TenantId = 1;
            Session.UserId = UsingDbContext(db => db.Users.IgnoreQueryFilters()
                .Where(u => u.TenantId == 1 && u.UserName == AbpUserBase.AdminUserName)
                .Select(u => u.Id)
                .First());
        }

        /// <summary>Once per run, the test database is made anew from the current model.</summary>
        private static readonly Lazy<bool> DatabaseMade = new Lazy<bool>(() =>
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using (var context = new quadavanDbContext(builder.Options))
            {
                context.Database.EnsureDeleted();
                context.Database.EnsureModelCreated();
            }

            return true;
        });

        protected T Resolve<T>() => Bootstrapper.IocManager.Resolve<T>();

        /// <summary>Runs a query or change on the test database, outside the app services' units of work.</summary>
        protected T UsingDbContext<T>(Func<quadavanDbContext, T> func)
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using (var context = new quadavanDbContext(builder.Options))
            {
                var result = func(context);
                context.SaveChanges();
                return result;
            }
        }

        public void Dispose()
        {
            Bootstrapper.Dispose();
        }
    }

    /// <summary>The session of the tests: the tenant and user a test sets, as a signed-in request would carry them.</summary>
    public class TestAbpSession : IAbpSession
    {
        public long? UserId { get; set; }

        public int? TenantId { get; set; }

        public MultiTenancySides MultiTenancySide => TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;

        public long? ImpersonatorUserId => null;

        public int? ImpersonatorTenantId => null;

        public IDisposable Use(int? tenantId, long? userId)
        {
            var (oldTenantId, oldUserId) = (TenantId, UserId);
            TenantId = tenantId;
            UserId = userId;
            return new DisposeAction(() => (TenantId, UserId) = (oldTenantId, oldUserId));
        }
    }

    [DependsOn(typeof(quadavanApplicationModule), typeof(quadavanEntityFrameworkCoreModule))]
    public class ApplicationTestModule : AbpModule
    {
        public ApplicationTestModule(quadavanEntityFrameworkCoreModule entityFrameworkCoreModule)
        {
            // The test base makes the schema first, then seeds.
            entityFrameworkCoreModule.SkipDbSeed = true;
        }

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = ApplicationTestBase.ConnectionString;
            Configuration.ReplaceService<IAbpSession, TestAbpSession>(DependencyLifeStyle.Singleton);
        }

        public override void Initialize()
        {
            var services = new ServiceCollection();
            IdentityRegistrar.Register(services);
            // as the web host registers them (its Startup)
            services.AddDistributedMemoryCache();
            services.AddTransient<IReportService, ReportService>();
            services.AddSingleton<IVideoService, VideoService>();
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, services);
        }
    }
}
