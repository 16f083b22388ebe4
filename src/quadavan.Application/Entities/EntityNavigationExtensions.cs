using System;
using System.Linq.Expressions;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using quadavan.EntityFrameworkCore;

namespace quadavan.Entities
{
    public static class EntityNavigationExtensions
    {
        /// <summary>
        /// Loads a navigation (collection or reference) of an entity through the current unit of
        /// work's context, unless it is loaded already.
        /// </summary>
        public static void LoadIfNot<TEntity, TProperty>(this TEntity entity, Expression<Func<TEntity, TProperty>> navigation)
            where TEntity : class
        {
            var db = IocManager.Instance.Resolve<IUnitOfWorkManager>().Current.GetDbContext<quadavanDbContext>();
            var entry = db.Entry(entity).Navigation(((MemberExpression)navigation.Body).Member.Name);
            if (!entry.IsLoaded)
            {
                entry.Load();
            }
        }
    }
}
