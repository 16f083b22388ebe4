using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService
    {
        private readonly DbQueryManager _dbQueryManager = new DbQueryManager();
    }

    /// <summary>
    /// Calls a stored procedure in the database of a connection string (a tenant's own one; none: the one
    /// database of the application) with JSON arguments in order, and returns the first column of each row
    /// it gives, as text.
    /// </summary>
    public class DbQueryManager
    {
        public async Task<List<string>> CallStoredProcedureAsync(string connectionString, string procedureName, JsonElement[] parameters)
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, string.IsNullOrEmpty(connectionString) ? AppSettingsHelper.GetDbConnection() : connectionString);
            using var db = new quadavanDbContext(builder.Options);

            var results = new List<string>();
            var names = parameters.Select((_, i) => "@p" + i).ToList();
            await db.Database.ExecuteSqlCommandAsync(async (command, cancellationToken) =>
            {
                for (var i = 0; i < parameters.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = names[i];
                    parameter.Value = parameters[i].GetRawText();
                    command.Parameters.Add(parameter);
                }

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    results.Add(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString());
                }
            }, $"EXEC {procedureName} {string.Join(", ", names)}");

            return results;
        }
    }
}
