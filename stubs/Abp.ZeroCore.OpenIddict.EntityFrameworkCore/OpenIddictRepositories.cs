// Stand-in for the Abp.ZeroCore.OpenIddict.EntityFrameworkCore package (not served here): the EF Core repositories of the OpenIddict entities.
using System;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Repositories;

namespace Abp.OpenIddict.EntityFrameworkCore.Applications
{
    /// <summary>Stores and queries OpenIddictApplications on the unit of work's DbContext.</summary>
    public class EfCoreOpenIddictApplicationRepository<TDbContext> : EfCoreRepositoryBase<TDbContext, OpenIddictApplication, Guid>
        where TDbContext : AbpDbContext, IOpenIddictDbContext
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public EfCoreOpenIddictApplicationRepository(IDbContextProvider<TDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager)
            : base(dbContextProvider)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Authorizations
{
    /// <summary>Stores and queries OpenIddictAuthorizations on the unit of work's DbContext.</summary>
    public class EfCoreOpenIddictAuthorizationRepository<TDbContext> : EfCoreRepositoryBase<TDbContext, OpenIddictAuthorization, Guid>
        where TDbContext : AbpDbContext, IOpenIddictDbContext
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public EfCoreOpenIddictAuthorizationRepository(IDbContextProvider<TDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager)
            : base(dbContextProvider)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Scopes
{
    /// <summary>Stores and queries OpenIddictScopes on the unit of work's DbContext.</summary>
    public class EfCoreOpenIddictScopeRepository<TDbContext> : EfCoreRepositoryBase<TDbContext, OpenIddictScope, Guid>
        where TDbContext : AbpDbContext, IOpenIddictDbContext
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public EfCoreOpenIddictScopeRepository(IDbContextProvider<TDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager)
            : base(dbContextProvider)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Tokens
{
    /// <summary>Stores and queries OpenIddictTokens on the unit of work's DbContext.</summary>
    public class EfCoreOpenIddictTokenRepository<TDbContext> : EfCoreRepositoryBase<TDbContext, OpenIddictToken, Guid>
        where TDbContext : AbpDbContext, IOpenIddictDbContext
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public EfCoreOpenIddictTokenRepository(IDbContextProvider<TDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager)
            : base(dbContextProvider)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }
    }
}
