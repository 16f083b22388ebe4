// Stand-in for the Abp.EntityFrameworkCore package (not served here): the AbpEfCore module configuration, where each module names its DbContext and how to configure it.
using System;
using System.Collections.Generic;
using System.Data.Common;
using Abp.Configuration.Startup;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Configuration
{
    /// <summary>
    /// What a module's <c>AddDbContext</c> action receives: the connection string the unit of work resolved
    /// (or the connection it already opened) and the options builder to configure.
    /// </summary>
    public class AbpDbContextConfiguration<TDbContext>
        where TDbContext : DbContext
    {
        public string ConnectionString { get; internal set; }

        public DbConnection ExistingConnection { get; internal set; }

        public DbContextOptionsBuilder<TDbContext> DbContextOptions { get; }

        public AbpDbContextConfiguration(string connectionString, DbConnection existingConnection)
        {
            ConnectionString = connectionString;
            ExistingConnection = existingConnection;
            DbContextOptions = new DbContextOptionsBuilder<TDbContext>();
        }
    }

    public interface IAbpEfCoreConfiguration
    {
        void AddDbContext<TDbContext>(Action<AbpDbContextConfiguration<TDbContext>> action)
            where TDbContext : DbContext;
    }

    public class AbpEfCoreConfiguration : IAbpEfCoreConfiguration
    {
        private readonly Dictionary<Type, Func<string, DbConnection, DbContextOptions>> _configurers = new();

        /// <summary>The DbContext types that modules registered, in order.</summary>
        internal List<Type> DbContextTypes { get; } = new();

        public void AddDbContext<TDbContext>(Action<AbpDbContextConfiguration<TDbContext>> action)
            where TDbContext : DbContext
        {
            if (!DbContextTypes.Contains(typeof(TDbContext)))
            {
                DbContextTypes.Add(typeof(TDbContext));
            }

            _configurers[typeof(TDbContext)] = (connectionString, existingConnection) =>
            {
                var configuration = new AbpDbContextConfiguration<TDbContext>(connectionString, existingConnection);
                action(configuration);
                return configuration.DbContextOptions.Options;
            };
        }

        /// <summary>Builds the options of <paramref name="dbContextType"/> through the action its module gave.</summary>
        internal DbContextOptions BuildOptions(Type dbContextType, string connectionString, DbConnection existingConnection)
        {
            for (var type = dbContextType; type != null && type != typeof(object); type = type.BaseType)
            {
                if (_configurers.TryGetValue(type, out var configurer))
                {
                    return configurer(connectionString, existingConnection);
                }
            }

            throw new AbpException("No AddDbContext configuration for " + dbContextType.FullName +
                                   ". Call Configuration.Modules.AbpEfCore().AddDbContext<" + dbContextType.Name + ">(...) in a module's PreInitialize.");
        }
    }

    public static class AbpEfCoreConfigurationExtensions
    {
        public static IAbpEfCoreConfiguration AbpEfCore(this IModuleConfigurations configurations)
        {
            return configurations.AbpConfiguration.Get<IAbpEfCoreConfiguration>();
        }
    }
}
