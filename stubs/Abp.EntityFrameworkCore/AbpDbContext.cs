// Stand-in for the Abp.EntityFrameworkCore package (not served here): the base DbContext that applies what ABP's entity interfaces mean (soft delete, tenant filters, audit fields).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Abp.Collections;
using Abp.Configuration.Startup;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Events.Bus.Entities;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Base class of the application's DbContexts. Queries see only rows that are not soft-deleted and that
    /// belong to the current tenant, as long as the current unit of work has those data filters on (a context
    /// made outside a unit of work, with <c>new</c>, filters nothing). SaveChanges turns deletes of
    /// <see cref="ISoftDelete"/> entities into <c>IsDeleted = true</c> and fills the creation, modification
    /// and deletion audit fields and the tenant of new rows.
    /// </summary>
    public abstract class AbpDbContext : DbContext
    {
        /// <summary>Set by the IoC container; a context made with <c>new</c> has no session.</summary>
        public IAbpSession AbpSession { get; set; }

        public IEntityChangeEventHelper EntityChangeEventHelper { get; set; }

        public ILogger Logger { get; set; }

        public IGuidGenerator GuidGenerator { get; set; }

        public ICurrentUnitOfWorkProvider CurrentUnitOfWorkProvider { get; set; }

        public IMultiTenancyConfig MultiTenancyConfig { get; set; }

        /// <summary>When true, new rows keep the TenantId they were given instead of the current tenant's.</summary>
        public virtual bool SuppressAutoSetTenantId { get; set; }

        protected virtual int? CurrentTenantId => GetCurrentTenantIdOrNull();

        protected virtual bool IsSoftDeleteFilterEnabled => IsFilterEnabled(AbpDataFilters.SoftDelete);

        protected virtual bool IsMayHaveTenantFilterEnabled => IsFilterEnabled(AbpDataFilters.MayHaveTenant);

        protected virtual bool IsMustHaveTenantFilterEnabled =>
            CurrentTenantId != null && IsFilterEnabled(AbpDataFilters.MustHaveTenant);

        protected AbpDbContext(DbContextOptions options)
            : base(options)
        {
            AbpSession = NullAbpSession.Instance;
            EntityChangeEventHelper = NullEntityChangeEventHelper.Instance;
            Logger = NullLogger.Instance;
            GuidGenerator = SequentialGuidGenerator.Instance;
            MultiTenancyConfig = new DisabledMultiTenancyConfig();
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            // Runs when the whole model is built, so the filters reach every entity the derived
            // contexts map, whatever order their OnModelCreating configures them in.
            configurationBuilder.Conventions.Add(_ => new AbpGlobalFiltersConvention(this));
        }

        private bool IsFilterEnabled(string filterName)
        {
            var uow = CurrentUnitOfWorkProvider?.Current;
            return uow != null && uow.IsFilterEnabled(filterName);
        }

        protected virtual int? GetCurrentTenantIdOrNull()
        {
            var uow = CurrentUnitOfWorkProvider?.Current;
            if (uow != null)
            {
                return uow.GetTenantId();
            }

            return AbpSession?.TenantId;
        }

        /// <summary>
        /// Without a unit of work this stub compares the session's tenant with itself, so it gives
        /// the session's user id; ABP's AbpDbContext gives null there and fills a user id only when
        /// a current unit of work exists and its tenant equals the session's.
        /// </summary>
        protected virtual long? GetAuditUserId()
        {
            var session = AbpSession;
            if (session?.UserId != null && CurrentTenantId == session.TenantId)
            {
                return session.UserId;
            }

            return null;
        }

        /// <summary>The filter for entities of type <typeparamref name="TEntity"/>, or null when it implements none of the filtered interfaces.</summary>
        protected virtual Expression<Func<TEntity, bool>> CreateFilterExpression<TEntity>()
            where TEntity : class
        {
            Expression<Func<TEntity, bool>> expression = null;

            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                expression = Combine(expression, e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, nameof(ISoftDelete.IsDeleted)));
            }

            if (typeof(IMayHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                expression = Combine(expression, e => !IsMayHaveTenantFilterEnabled || EF.Property<int?>(e, nameof(IMayHaveTenant.TenantId)) == CurrentTenantId);
            }

            if (typeof(IMustHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                expression = Combine(expression, e => !IsMustHaveTenantFilterEnabled || EF.Property<int>(e, nameof(IMustHaveTenant.TenantId)) == CurrentTenantId);
            }

            return expression;
        }

        internal LambdaExpression CreateFilterExpression(Type entityType)
        {
            return (LambdaExpression)typeof(AbpDbContext)
                .GetMethod(nameof(CreateFilterExpression), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes)
                .MakeGenericMethod(entityType)
                .Invoke(this, null);
        }

        internal static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            if (left == null)
            {
                return right;
            }

            var parameter = left.Parameters[0];
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, rightBody), parameter);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            try
            {
                ApplyAbpConcepts();
                return base.SaveChanges(acceptAllChangesOnSuccess);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                throw new AbpDbConcurrencyException(ex.Message, ex);
            }
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            try
            {
                ApplyAbpConcepts();
                return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                throw new AbpDbConcurrencyException(ex.Message, ex);
            }
        }

        protected virtual void ApplyAbpConcepts()
        {
            if (ChangeTracker.AutoDetectChangesEnabled)
            {
                ChangeTracker.DetectChanges();
            }

            var userId = GetAuditUserId();
            var tenantId = CurrentTenantId;
            var auditFields = CurrentUnitOfWorkProvider?.Current?.AuditFieldConfiguration
                              ?? Array.Empty<AuditFieldConfiguration>();

            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        ApplyAbpConceptsForAddedEntity(entry, tenantId, userId, auditFields);
                        break;
                    case EntityState.Modified:
                        ApplyAbpConceptsForModifiedEntity(entry, tenantId, userId, auditFields);
                        break;
                    case EntityState.Deleted:
                        ApplyAbpConceptsForDeletedEntity(entry, tenantId, userId, auditFields);
                        break;
                }
            }
        }

        protected virtual void ApplyAbpConceptsForAddedEntity(EntityEntry entry, int? tenantId, long? userId, IReadOnlyList<AuditFieldConfiguration> auditFields)
        {
            var entity = entry.Entity;

            if (entity is IEntity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
            {
                guidEntity.Id = GuidGenerator.Create();
            }

            if (!SuppressAutoSetTenantId)
            {
                // When the current tenant is null, this stub leaves a new IMustHaveTenant row with
                // TenantId 0 at 0, unlike ABP's AbpDbContext, which throws an AbpException for
                // that row.
                if (entity is IMustHaveTenant mustHaveTenant && mustHaveTenant.TenantId == 0 && tenantId.HasValue)
                {
                    mustHaveTenant.TenantId = tenantId.Value;
                }
                else if (entity is IMayHaveTenant mayHaveTenant && mayHaveTenant.TenantId == null && tenantId.HasValue)
                {
                    mayHaveTenant.TenantId = tenantId;
                }
            }

            EntityAuditingHelper.SetCreationAuditProperties(MultiTenancyConfig, entity, tenantId, userId, auditFields);
            EntityChangeEventHelper.TriggerEntityCreatingEvent(entity);
            EntityChangeEventHelper.TriggerEntityCreatedEventOnUowCompleted(entity);
        }

        protected virtual void ApplyAbpConceptsForModifiedEntity(EntityEntry entry, int? tenantId, long? userId, IReadOnlyList<AuditFieldConfiguration> auditFields)
        {
            var entity = entry.Entity;
            EntityAuditingHelper.SetModificationAuditProperties(MultiTenancyConfig, entity, tenantId, userId, auditFields);

            if (entity is ISoftDelete softDelete && softDelete.IsDeleted &&
                entry.Property(nameof(ISoftDelete.IsDeleted)).IsModified)
            {
                EntityAuditingHelper.SetDeletionAuditProperties(MultiTenancyConfig, entity, tenantId, userId, auditFields);
                EntityChangeEventHelper.TriggerEntityDeletingEvent(entity);
                EntityChangeEventHelper.TriggerEntityDeletedEventOnUowCompleted(entity);
            }
            else
            {
                EntityChangeEventHelper.TriggerEntityUpdatingEvent(entity);
                EntityChangeEventHelper.TriggerEntityUpdatedEventOnUowCompleted(entity);
            }
        }

        protected virtual void ApplyAbpConceptsForDeletedEntity(EntityEntry entry, int? tenantId, long? userId, IReadOnlyList<AuditFieldConfiguration> auditFields)
        {
            var entity = entry.Entity;

            // This stub only switches the entry to Modified, so any other pending changes to the
            // deleted entity are saved along with IsDeleted; ABP's EF Core context first reloads
            // the entry from the database, which drops those changes, and then marks it deleted.
            if (entity is ISoftDelete softDelete && !IsHardDeleteEntity(entry))
            {
                // A delete of a soft-delete entity only marks it deleted.
                entry.State = EntityState.Modified;
                softDelete.IsDeleted = true;
                EntityAuditingHelper.SetDeletionAuditProperties(MultiTenancyConfig, entity, tenantId, userId, auditFields);
            }

            EntityChangeEventHelper.TriggerEntityDeletingEvent(entity);
            EntityChangeEventHelper.TriggerEntityDeletedEventOnUowCompleted(entity);
        }

        /// <summary>
        /// True when the entity was passed to ABP's <c>HardDelete</c> repository extension, which lists it in the
        /// current unit of work's items under "HardDelete".
        /// </summary>
        protected virtual bool IsHardDeleteEntity(EntityEntry entry)
        {
            var uow = CurrentUnitOfWorkProvider?.Current;
            if (uow?.Items == null || !uow.Items.TryGetValue("HardDelete", out var value) || value is not HashSet<string> keys)
            {
                return false;
            }

            return keys.Contains(EntityHelper.GetHardDeleteKey(entry.Entity, uow.GetTenantId()));
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == _from ? _to : base.VisitParameter(node);
            }
        }

        /// <summary>What a context made outside the IoC container (with <c>new</c>) uses: multi-tenancy off.</summary>
        private sealed class DisabledMultiTenancyConfig : IMultiTenancyConfig
        {
            public bool IsEnabled { get; set; }
            public bool IgnoreFeatureCheckForHostUsers { get; set; }
            public ITypeList<ITenantResolveContributor> Resolvers { get; } = new TypeList<ITenantResolveContributor>();
            public string TenantIdResolveKey { get; set; } = "Abp.TenantId";
        }
    }

    /// <summary>Puts ABP's data filters on every root entity type of the finished model, next to any filter the model already has.</summary>
    internal sealed class AbpGlobalFiltersConvention : IModelFinalizingConvention
    {
        private readonly AbpDbContext _context;

        public AbpGlobalFiltersConvention(AbpDbContext context)
        {
            _context = context;
        }

        public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
        {
            foreach (var entityType in modelBuilder.Metadata.GetEntityTypes().ToList())
            {
                if (entityType.BaseType != null || entityType.IsOwned() || entityType.ClrType == null ||
                    entityType.HasSharedClrType)
                {
                    continue;
                }

                var filter = _context.CreateFilterExpression(entityType.ClrType);
                if (filter == null)
                {
                    continue;
                }

#pragma warning disable CS0618
                var existing = entityType.GetQueryFilter();
                if (existing != null)
                {
                    var body = new ReplaceParameter(existing.Parameters[0], filter.Parameters[0]).Visit(existing.Body);
                    filter = Expression.Lambda(Expression.AndAlso(body, filter.Body), filter.Parameters);
                }

                entityType.SetQueryFilter(filter);
#pragma warning restore CS0618
            }
        }

        private sealed class ReplaceParameter : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ReplaceParameter(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == _from ? _to : base.VisitParameter(node);
            }
        }
    }
}
