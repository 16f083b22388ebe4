/*
 * Starts the services module and the EF Core module in one ABP bootstrapper against a test
 * database that is dropped and rebuilt when the fixture is created, and hands out resolved
 * services to test classes. The constructor must first point the environment at a settings file it
 * writes itself, set the database type, and recreate the database, because the bootstrapper's
 * modules then use the same connection string. The module adds the identity services, an in-memory
 * distributed cache and the report service to the container.
 */
using System;
using System.IO;
using System.Text.Json;
using Abp;
using Abp.Dependency;
using Abp.Modules;
using Castle.Windsor.MsDependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using quadavan.EntityFrameworkCore;
using quadavan.Identity;
using quadavan.Services;
using Xunit;

namespace quadavan.Tests.Services.Host
{
    /// <summary>
    /// Test classes marked with this collection name share one fixture instance, which xUnit
    /// creates before the first test and disposes after the last one.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ServicesHostCollection : ICollectionFixture<ServicesHostFixture>
    {
        public const string Name = "Services host (reports, video, API, card programmer)";
    }

    /// <summary>
    /// Starts the services module with the EF Core module, as the service hosts do, on a database of
    /// its own (made anew), with the distributed cache the hosts register.
    /// </summary>
    public sealed class ServicesHostFixture : IDisposable
    {
        public const string ConnectionString = "Host=localhost;Database=quadavan_serviceshost_tests;Username=quadavan;Password=quadavan";

        public AbpBootstrapper Bootstrapper { get; }

        public ServicesHostFixture()
        {
            // quadavanServiceDbContext.CreateDbContext reads the connection string from the host's settings file
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "ServicesHostTests");
            // This file must exist before CreateDbContext runs on the next lines. Its name matches
            // the environment value set above.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.ServicesHostTests.json"),
                JsonSerializer.Serialize(new { ConnectionStrings = new { Default = ConnectionString } }));
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Dropping the database first means schema and rows from an earlier run are gone
                // before the model is created again.
                db.Database.EnsureDeleted();
                db.Database.EnsureModelCreated();
            }
            // The bootstrapper gets a container of its own, and Resolve goes through that
            // container.
            Bootstrapper = AbpBootstrapper.Create<ServicesHostTestModule>(options => options.IocManager = new IocManager());
            Bootstrapper.Initialize();
        }

        public T Resolve<T>() => Bootstrapper.IocManager.Resolve<T>();

        public void Dispose()
        {
            Bootstrapper.Dispose();
        }
    }

    [DependsOn(typeof(quadavanEntityFrameworkCoreModule), typeof(quadavanServiceModule))]
    public class ServicesHostTestModule : AbpModule
    {
        /// <summary>
        /// ABP passes in the dependent module instance. Setting the flag here puts it in place
        /// before the modules' initialization phases run.
        /// </summary>
        public ServicesHostTestModule(quadavanEntityFrameworkCoreModule entityFrameworkCoreModule)
        {
            entityFrameworkCoreModule.SkipDbSeed = true;
        }

        public override void PreInitialize()
        {
            // This is the same constant the fixture used to recreate the database, so ABP's
            // contexts open that database.
            Configuration.DefaultNameOrConnectionString = ServicesHostFixture.ConnectionString;
        }

        public override void Initialize()
        {
            var services = new ServiceCollection();
            IdentityRegistrar.Register(services);
            services.AddDistributedMemoryCache();
            services.AddTransient<IReportService, ReportService>();
            // This copies the collection's registrations into the Windsor container. The returned
            // provider is discarded; Resolve reads the container directly.
            WindsorRegistrationHelper.CreateServiceProvider(IocManager.IocContainer, services);
        }
    }
}
