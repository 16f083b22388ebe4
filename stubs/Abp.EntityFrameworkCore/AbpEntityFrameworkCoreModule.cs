// Stand-in for the Abp.EntityFrameworkCore package (not served here): the ABP module that puts the EF Core unit of work in place and a repository for each entity of each DbContext that modules add.
using System;
using System.Linq;
using System.Reflection;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Configuration;
using Abp.EntityFrameworkCore.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Modules;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Repositories are conventional unit-of-work classes in every host, the web host too (whose
            // AddAbpWithoutCreatingServiceProvider removes the conventional selectors): a call outside a unit of work runs in one of its own.
            Configuration.UnitOfWork.ConventionalUowSelectors.Add(type => typeof(IRepository).IsAssignableFrom(type));
            IocManager.Register<IAbpEfCoreConfiguration, AbpEfCoreConfiguration>();
            IocManager.IocContainer.Register(
                Component.For<IUnitOfWork>().ImplementedBy<EfCoreUnitOfWork>().LifestyleTransient().IsDefault(),
                Component.For(typeof(IDbContextProvider<>)).ImplementedBy(typeof(UnitOfWorkDbContextProvider<>)).LifestyleTransient()
            );
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpEntityFrameworkCoreModule).Assembly);

            var configuration = (AbpEfCoreConfiguration)IocManager.Resolve<IAbpEfCoreConfiguration>();
            foreach (var dbContextType in configuration.DbContextTypes)
            {
                RegisterGenericRepositories(dbContextType);
            }
        }

        /// <summary>
        /// For each DbSet&lt;TEntity&gt; of the context, IRepository&lt;TEntity, TKey&gt; (and IRepository&lt;TEntity&gt;
        /// for int keys) resolves to an EfCoreRepositoryBase on that context, unless something else serves it already.
        /// </summary>
        private void RegisterGenericRepositories(Type dbContextType)
        {
            var entityTypes = dbContextType
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GenericTypeArguments[0])
                .Where(EntityHelper.IsEntity)
                .Distinct();

            foreach (var entityType in entityTypes)
            {
                var primaryKeyType = EntityHelper.GetPrimaryKeyType(entityType);

                if (primaryKeyType == typeof(int))
                {
                    var repositoryInterface = typeof(IRepository<>).MakeGenericType(entityType);
                    if (!IocManager.IsRegistered(repositoryInterface))
                    {
                        IocManager.IocContainer.Register(
                            Component.For(repositoryInterface, typeof(IRepository<,>).MakeGenericType(entityType, primaryKeyType))
                                .ImplementedBy(typeof(EfCoreRepositoryBase<,>).MakeGenericType(dbContextType, entityType))
                                .LifestyleTransient());
                        continue;
                    }
                }

                var repositoryInterfaceWithKey = typeof(IRepository<,>).MakeGenericType(entityType, primaryKeyType);
                if (!IocManager.IsRegistered(repositoryInterfaceWithKey))
                {
                    IocManager.IocContainer.Register(
                        Component.For(repositoryInterfaceWithKey)
                            .ImplementedBy(typeof(EfCoreRepositoryBase<,,>).MakeGenericType(dbContextType, entityType, primaryKeyType))
                            .LifestyleTransient());
                }
            }
        }
    }
}
