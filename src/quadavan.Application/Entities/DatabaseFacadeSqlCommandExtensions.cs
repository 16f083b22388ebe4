using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace quadavan.Entities
{
    public static class DatabaseFacadeSqlCommandExtensions
    {
        /// <summary>
        /// Runs the given SQL as a command of the context's connection (and current transaction), which
        /// execute fills with parameters and reads. The text is built by EF's command builder, so it
        /// reaches the provider as the context's other raw SQL does.
        /// </summary>
        public static async Task ExecuteSqlCommandAsync(this DatabaseFacade database, Func<DbCommand, CancellationToken, Task> execute, string sql, CancellationToken cancellationToken = default)
        {
            var commandText = database.GetService<IRelationalCommandBuilderFactory>().Create().Append(sql).Build().CommandText;
            await database.OpenConnectionAsync(cancellationToken);
            try
            {
                using var command = database.GetDbConnection().CreateCommand();
                command.CommandText = commandText;
                command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                await execute(command, cancellationToken);
            }
            finally
            {
                await database.CloseConnectionAsync();
            }
        }
    }
}
