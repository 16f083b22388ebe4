using System;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace quadavan.EntityFrameworkCore
{
    /// <summary>
    /// Tells whether the database of a connection string can be reached, so startup can skip the
    /// seed instead of failing when it can't.
    /// </summary>
    public class DatabaseCheckHelper : ITransientDependency
    {
        private readonly IDbContextProvider<quadavanDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public DatabaseCheckHelper(
            IDbContextProvider<quadavanDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public bool Exist(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }

            try
            {
                using (var uow = _unitOfWorkManager.Begin())
                {
                    // Opening the connection of the context is enough: it fails when the server or
                    // the database is missing.
                    _dbContextProvider.GetDbContext().Database.OpenConnection();
                    uow.Complete();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
