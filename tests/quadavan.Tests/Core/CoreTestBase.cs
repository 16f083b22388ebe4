using System;
using Abp;
using Abp.Dependency;
using Abp.Modules;
using Castle.Windsor.MsDependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using quadavan.EntityFrameworkCore;
using quadavan.Identity;
using quadavan.Migrations.Seed;
using Xunit;

namespace quadavan.Tests.Core
{
    [CollectionDefinition(Name)]
    public class CoreDatabaseCollection
    {
        public const string Name = "Core database";
    }

    /// <summary>
    /// Starts the EF Core module (and with it the Core module) the way the service hosts do, Identity registered
    /// through IdentityRegistrar, on the local PostgreSQL (database quadavan_core_tests), then runs the host seed.
    /// </summary>
    public abstract class CoreTestBase : IDisposable
    {
        public const string ConnectionString = "Host=localhost;Database=quadavan_core_tests;Username=quadavan;Password=quadavan";

        protected readonly AbpBootstrapper Bootstrapper;

        protected CoreTestBase()
        {
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            Bootstrapper = AbpBootstrapper.Create<CoreTestModule>(options => options.IocManager = new IocManager());
            Bootstrapper.Initialize();

            _ = DatabaseMade.Value;
            SeedHelper.SeedHostDb(Bootstrapper.IocManager);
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

        public void Dispose()
        {
            Bootstrapper.Dispose();
        }
    }

    [DependsOn(typeof(quadavanEntityFrameworkCoreModule))]
    public class CoreTestModule : AbpModule
    {
        public CoreTestModule(quadavanEntityFrameworkCoreModule entityFrameworkCoreModule)
        {
            // The test base makes the schema first, then seeds.
            entityFrameworkCoreModule.SkipDbSeed = true;
        }

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = CoreTestBase.ConnectionString;
        }

        public override void Initialize()
        {
            var services = new ServiceCollection();
            IdentityRegistrar.Register(services);
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, services);
        }
    }
}
