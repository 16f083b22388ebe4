// Stand-in for the Abp.EntityFrameworkCore package (not served here): makes a DbContext for a connection, with the options its module's AddDbContext action gives.
using System;
using System.Data.Common;
using System.Linq;
using Abp.Dependency;
using Abp.EntityFrameworkCore.Configuration;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public interface IDbContextResolver
    {
        TDbContext Resolve<TDbContext>(string connectionString, DbConnection existingConnection)
            where TDbContext : DbContext;
    }

    public class DefaultDbContextResolver : IDbContextResolver, ITransientDependency
    {
        private readonly IIocManager _iocManager;
        private readonly IAbpEfCoreConfiguration _configuration;

        public DefaultDbContextResolver(IIocManager iocManager, IAbpEfCoreConfiguration configuration)
        {
            _iocManager = iocManager;
            _configuration = configuration;
        }

        public TDbContext Resolve<TDbContext>(string connectionString, DbConnection existingConnection)
            where TDbContext : DbContext
        {
            var dbContextType = typeof(TDbContext);
            var options = ((AbpEfCoreConfiguration)_configuration).BuildOptions(dbContextType, connectionString, existingConnection);

            // The context is made by the container, so its AbpSession, CurrentUnitOfWorkProvider and the
            // other services are injected; the options go to the constructor parameter that takes them.
            var optionsParameter = dbContextType.GetConstructors()
                .SelectMany(c => c.GetParameters())
                .FirstOrDefault(p => p.ParameterType.IsInstanceOfType(options));
            if (optionsParameter == null)
            {
                throw new AbpException(dbContextType.FullName + " has no public constructor that takes " + options.GetType().Name + ".");
            }

            if (!_iocManager.IsRegistered(dbContextType))
            {
                lock (_iocManager)
                {
                    if (!_iocManager.IsRegistered(dbContextType))
                    {
                        _iocManager.IocContainer.Register(Component.For(dbContextType).LifestyleTransient());
                    }
                }
            }

            var arguments = new Castle.MicroKernel.Arguments();
            arguments.AddNamed(optionsParameter.Name, options);
            return (TDbContext)_iocManager.IocContainer.Resolve(dbContextType, arguments);
        }
    }
}
