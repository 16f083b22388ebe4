using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using quadavan.Entities;

namespace quadavan.EntityFrameworkCore
{
    /// <summary>
    /// Makes the schema from the model where the given migrations can't (they are partial and
    /// written for SQL Server).
    /// </summary>
    public static class quadavanDatabaseCreator
    {
        /// <summary>
        /// Creates the database when it is missing, and the model's tables when its UmsDevice table is
        /// missing. Unlike EnsureCreated, tables of others in the same database (the distributed
        /// cache's) do not stop it.
        /// </summary>
        public static void EnsureModelCreated(this DatabaseFacade database)
        {
            var creator = database.GetService<IRelationalDatabaseCreator>();
            if (!creator.Exists())
            {
                creator.Create();
            }

            var context = database.GetService<ICurrentDbContext>().Context;
            var deviceTable = context.Model.FindEntityType(typeof(Device))!.GetTableName();
            var tableCount = database
                .SqlQueryRaw<int>("SELECT CAST(COUNT(*) AS int) AS \"Value\" FROM information_schema.tables WHERE table_name = {0}", deviceTable)
                .AsEnumerable()
                .First();
            if (tableCount == 0)
            {
                creator.CreateTables();
            }
        }
    }
}
