/*
 * Chooses the database provider for quadavanDbContext from one DatabaseType setting and applies it
 * to an options builder. DatabaseType is read once, when the class is first used, from
 * appsettings.json, the environment-specific settings file and environment variables, with later
 * sources winning; code can also set it. Both Configure overloads branch on IsPostgreSql and
 * otherwise fall back to SQL Server.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using quadavan.ServiceCore.Shared;

namespace quadavan.EntityFrameworkCore
{
    public static class quadavanDbContextConfigurer
    {
        /// <summary>
        /// The DatabaseType setting of appsettings.json (or the environment): "PostgreSQL" runs the
        /// context on Npgsql, anything else on SQL Server.
        /// </summary>
        public static string DatabaseType { get; set; } = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile(AppSettingsHelper.GetAppSettingsFileName(), optional: true)
            .AddEnvironmentVariables()
            .Build()["DatabaseType"];

        /// <summary>
        /// A missing setting gives null, which compares unequal, so SQL Server is the default; the
        /// match ignores case, so "postgresql" also selects Npgsql.
        /// </summary>
        public static bool IsPostgreSql => string.Equals(DatabaseType, "PostgreSQL", StringComparison.OrdinalIgnoreCase);

        public static void Configure(DbContextOptionsBuilder<quadavanDbContext> builder, string connectionString)
        {
            if (IsPostgreSql)
            {
                // Local and unspecified DateTime values are stored as given, as SQL Server datetime2 does.
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                // The 600-second command timeout and the ignored pending-model-changes warning
                // apply only to this connection-string overload, not to the DbConnection one.
                builder.UseNpgsql(connectionString, options => options.CommandTimeout(600))
                    .ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.PendingModelChangesWarning))
                    .ReplaceService<IRelationalCommandBuilderFactory, PostgreSqlCommandBuilderFactory>();
                return;
            }

            builder.UseSqlServer(connectionString, options =>
            {
                options.CommandTimeout(600);
            }).ConfigureWarnings(warnings =>
            {
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
            });
        }

        public static void Configure(DbContextOptionsBuilder<quadavanDbContext> builder, DbConnection connection)
        {
            if (IsPostgreSql)
            {
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                // Uses the same command builder factory replacement as the connection-string path,
                // so SQL is built the same way whichever overload is called.
                builder.UseNpgsql(connection).ReplaceService<IRelationalCommandBuilderFactory, PostgreSqlCommandBuilderFactory>();
                return;
            }

            builder.UseSqlServer(connection);
        }
    }
}
