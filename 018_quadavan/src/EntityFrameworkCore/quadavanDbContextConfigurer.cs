using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace quadavan.EntityFrameworkCore
{
    public static class quadavanDbContextConfigurer
    {
        public static void Configure(DbContextOptionsBuilder<quadavanDbContext> builder, string connectionString)
        {
            builder.UseSqlServer(connectionString, options =>
            {
                // Timeout in seconds, so 600 lets a single command run for up to ten minutes
                // before SQL Server raises a timeout.
                options.CommandTimeout(600);
            }).ConfigureWarnings(warnings =>
            {
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
            });
        }

        /// <summary>
        /// Used when an existing connection is shared, so the command timeout and warning settings
        /// above are not applied here.
        /// </summary>
        public static void Configure(DbContextOptionsBuilder<quadavanDbContext> builder, DbConnection connection)
        {
            builder.UseSqlServer(connection);
        }
    }
}
