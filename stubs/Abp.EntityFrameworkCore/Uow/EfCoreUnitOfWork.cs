// Stand-in for the Abp.EntityFrameworkCore package (not served here): ABP's unit of work on EF Core, one DbContext per context type and connection, in one transaction per connection.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Transactions.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Abp.EntityFrameworkCore.Uow
{
    /// <summary>
    /// ABP's unit of work hands transactions to a registered IEfCoreTransactionStrategy that can be
    /// replaced, for example with a TransactionScope one; this stub always keeps one DbContext
    /// transaction per connection string itself.
    /// </summary>
    public class EfCoreUnitOfWork : UnitOfWorkBase
    {
        private readonly IIocResolver _iocResolver;
        private readonly IDbContextResolver _dbContextResolver;

        /// <summary>Contexts opened in this unit of work, by context type and connection string.</summary>
        protected IDictionary<string, DbContext> ActiveDbContexts { get; } = new Dictionary<string, DbContext>();

        /// <summary>The open transaction of each connection string, shared by the contexts that use it.</summary>
        private readonly Dictionary<string, (IDbContextTransaction Transaction, DbConnection Connection)> _activeTransactions = new();

        public EfCoreUnitOfWork(
            IIocResolver iocResolver,
            IConnectionStringResolver connectionStringResolver,
            IUnitOfWorkFilterExecuter filterExecuter,
            IUnitOfWorkDefaultOptions defaultOptions,
            IDbContextResolver dbContextResolver)
            : base(connectionStringResolver, defaultOptions, filterExecuter)
        {
            _iocResolver = iocResolver;
            _dbContextResolver = dbContextResolver;
        }

        /// <summary>A unit of work begun with <see cref="TransactionScopeOption.Suppress"/> runs outside any transaction.</summary>
        protected virtual bool IsTransactional =>
            Options.IsTransactional == true && Options.Scope != TransactionScopeOption.Suppress;

        public IReadOnlyList<DbContext> GetAllActiveDbContexts()
        {
            return ActiveDbContexts.Values.ToList();
        }

        public virtual TDbContext GetOrCreateDbContext<TDbContext>(MultiTenancySides? multiTenancySide = null, string name = null)
            where TDbContext : DbContext
        {
            var connectionString = ResolveConnectionString(CreateResolveArgs<TDbContext>(multiTenancySide));
            var key = GetKey<TDbContext>(connectionString, name);
            if (ActiveDbContexts.TryGetValue(key, out var existing))
            {
                return (TDbContext)existing;
            }

            TDbContext dbContext;
            if (IsTransactional && _activeTransactions.TryGetValue(connectionString, out var active))
            {
                dbContext = _dbContextResolver.Resolve<TDbContext>(connectionString, active.Connection);
                dbContext.Database.UseTransaction(active.Transaction.GetDbTransaction());
            }
            else
            {
                dbContext = _dbContextResolver.Resolve<TDbContext>(connectionString, null);
                if (IsTransactional && dbContext.Database.IsRelational())
                {
                    var transaction = Options.IsolationLevel.HasValue
                        ? dbContext.Database.BeginTransaction(Options.IsolationLevel.Value.ToSystemDataIsolationLevel())
                        : dbContext.Database.BeginTransaction();
                    _activeTransactions[connectionString] = (transaction, dbContext.Database.GetDbConnection());
                }
            }

            ApplyTimeout(dbContext);
            ActiveDbContexts[key] = dbContext;
            return dbContext;
        }

        public virtual async Task<TDbContext> GetOrCreateDbContextAsync<TDbContext>(MultiTenancySides? multiTenancySide = null, string name = null)
            where TDbContext : DbContext
        {
            var connectionString = await ResolveConnectionStringAsync(CreateResolveArgs<TDbContext>(multiTenancySide));
            var key = GetKey<TDbContext>(connectionString, name);
            if (ActiveDbContexts.TryGetValue(key, out var existing))
            {
                return (TDbContext)existing;
            }

            TDbContext dbContext;
            if (IsTransactional && _activeTransactions.TryGetValue(connectionString, out var active))
            {
                dbContext = _dbContextResolver.Resolve<TDbContext>(connectionString, active.Connection);
                await dbContext.Database.UseTransactionAsync(active.Transaction.GetDbTransaction());
            }
            else
            {
                dbContext = _dbContextResolver.Resolve<TDbContext>(connectionString, null);
                if (IsTransactional && dbContext.Database.IsRelational())
                {
                    var transaction = Options.IsolationLevel.HasValue
                        ? await dbContext.Database.BeginTransactionAsync(Options.IsolationLevel.Value.ToSystemDataIsolationLevel())
                        : await dbContext.Database.BeginTransactionAsync();
                    _activeTransactions[connectionString] = (transaction, dbContext.Database.GetDbConnection());
                }
            }

            ApplyTimeout(dbContext);
            ActiveDbContexts[key] = dbContext;
            return dbContext;
        }

        private static ConnectionStringResolveArgs CreateResolveArgs<TDbContext>(MultiTenancySides? multiTenancySide)
        {
            var args = new ConnectionStringResolveArgs(multiTenancySide);
            args["DbContextType"] = typeof(TDbContext);
            // Here the concrete type is always the requested type itself; ABP maps it through
            // IDbContextTypeMatcher, so a base or abstract context type resolves to its registered
            // concrete context.
            args["DbContextConcreteType"] = typeof(TDbContext);
            return args;
        }

        private static string GetKey<TDbContext>(string connectionString, string name)
        {
            var key = typeof(TDbContext).FullName + "#" + connectionString;
            return name == null ? key : key + "#" + name;
        }

        private void ApplyTimeout(DbContext dbContext)
        {
            if (Options.Timeout.HasValue && dbContext.Database.IsRelational() && !dbContext.Database.GetCommandTimeout().HasValue)
            {
                dbContext.Database.SetCommandTimeout(Options.Timeout.Value);
            }
        }

        public override void SaveChanges()
        {
            foreach (var dbContext in GetAllActiveDbContexts())
            {
                dbContext.SaveChanges();
            }
        }

        public override async Task SaveChangesAsync()
        {
            foreach (var dbContext in GetAllActiveDbContexts())
            {
                await dbContext.SaveChangesAsync();
            }
        }

        protected override void CompleteUow()
        {
            SaveChanges();
            foreach (var active in _activeTransactions.Values)
            {
                active.Transaction.Commit();
            }
        }

        protected override async Task CompleteUowAsync()
        {
            await SaveChangesAsync();
            foreach (var active in _activeTransactions.Values)
            {
                await active.Transaction.CommitAsync();
            }
        }

        /// <summary>Rolls back what was not committed (a unit of work disposed without Complete) and releases the contexts.</summary>
        protected override void DisposeUow()
        {
            foreach (var active in _activeTransactions.Values)
            {
                active.Transaction.Dispose();
            }

            _activeTransactions.Clear();

            foreach (var dbContext in GetAllActiveDbContexts())
            {
                _iocResolver.Release(dbContext);
                dbContext.Dispose();
            }

            ActiveDbContexts.Clear();
        }
    }
}
