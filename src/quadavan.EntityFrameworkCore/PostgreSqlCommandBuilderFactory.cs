using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Internal;

namespace quadavan.EntityFrameworkCore
{
    /// <summary>
    /// Used in place of EF Core's command builder factory when the context runs on PostgreSQL
    /// (quadavanDbContextConfigurer). The services' raw SQL is written for SQL Server: it passes
    /// SqlClient parameters, which Npgsql refuses, and uses a few T-SQL idioms. Each command is
    /// given as written; when it runs, those parameters go to the command as the provider's own and
    /// the idioms are put in PostgreSQL's words.
    /// </summary>
    public class PostgreSqlCommandBuilderFactory : RelationalCommandBuilderFactory
    {
        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled;

        // insert ... output inserted.Id values (...)  ->  insert ... values (...) returning Id
        private static readonly Regex OutputInserted = new Regex(@"\boutput\s+inserted\.(\w+)\s+(values\b.*?)\s*;?\s*$", Options);
        // select [distinct] top (n) ...  ->  select [distinct] ... limit n
        private static readonly Regex Top = new Regex(@"^(\s*select\s+(?:distinct\s+)?)top\s*\(?\s*(\d+)\s*\)?\s+(.*?)\s*;?\s*$", Options);
        // [Name] -> "name" (the schema's names are lower case); not an array subscript such as a[1]
        private static readonly Regex Bracketed = new Regex(@"(?<![\w)\]""])\[([A-Za-z_]\w*)\]", Options);
        private static readonly Regex Dbo = new Regex(@"(?:""dbo""|\bdbo)\.", Options);
        private static readonly Regex GetUtcDate = new Regex(@"\bGETUTCDATE\(\)", Options);
        private static readonly Regex GetDate = new Regex(@"\bGETDATE\(\)", Options);
        // IsDeleted = 0 / 1 (a bit on SQL Server)  ->  isdeleted = false / true
        private static readonly Regex IsDeletedBit = new Regex(@"(\bisdeleted""?\s*=\s*)([01])\b", Options);

        public PostgreSqlCommandBuilderFactory(RelationalCommandBuilderDependencies dependencies)
            : base(dependencies)
        {
        }

        public override IRelationalCommandBuilder Create() => new CommandBuilder(Dependencies);

        private static string FromTransactSql(string sql)
        {
            sql = OutputInserted.Replace(sql, "$2 returning $1");
            sql = Top.Replace(sql, "$1$3 limit $2");
            sql = Bracketed.Replace(sql, m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");
            sql = Dbo.Replace(sql, string.Empty);
            sql = GetUtcDate.Replace(sql, "(now() at time zone 'utc')");
            sql = IsDeletedBit.Replace(sql, m => m.Groups[1].Value + (m.Groups[2].Value == "1" ? "true" : "false"));
            return GetDate.Replace(sql, "localtimestamp");
        }

        private sealed class CommandBuilder : RelationalCommandBuilder
        {
            public CommandBuilder(RelationalCommandBuilderDependencies dependencies)
                : base(dependencies)
            {
            }

            public override IRelationalCommand Build()
            {
                var command = (RelationalCommand)base.Build();
                return new RelationalCommand(Dependencies, FromTransactSql(command.CommandText), FromTransactSql(command.LogCommandText),
                    command.Parameters.Select(ForProvider).ToList());
            }

            // FromSqlRaw hands its DbParameters on in one composite parameter
            private static IRelationalParameter ForProvider(IRelationalParameter parameter) => parameter switch
            {
                RawRelationalParameter => new ProviderParameter(parameter),
                CompositeRelationalParameter composite => new CompositeRelationalParameter(composite.InvariantName, composite.RelationalParameters.Select(ForProvider).ToList()),
                _ => parameter,
            };
        }

        /// <summary>
        /// A DbParameter given with raw SQL (here always a SqlClient one), added to the command as a
        /// parameter of the command's own provider with the same name, direction and value.
        /// </summary>
        private sealed class ProviderParameter : IRelationalParameter
        {
            private readonly IRelationalParameter _given;

            public ProviderParameter(IRelationalParameter given)
            {
                _given = given;
            }

            public string InvariantName => _given.InvariantName;

            public void AddDbParameter(DbCommand command, object value) => Add(command, c => _given.AddDbParameter(c, value));

            public void AddDbParameter(DbCommand command, IReadOnlyDictionary<string, object> parameterValues) => Add(command, c => _given.AddDbParameter(c, parameterValues));

            private static void Add(DbCommand command, System.Action<DbCommand> addGiven)
            {
                using var sqlCommand = new SqlCommand();
                addGiven(sqlCommand);
                foreach (DbParameter given in sqlCommand.Parameters.Cast<DbParameter>().ToList())
                {
                    sqlCommand.Parameters.Remove(given);
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = given.ParameterName;
                    parameter.Direction = given.Direction;
                    // an enum goes as its number, as SqlClient sends it
                    parameter.Value = given.Value is System.Enum e ? System.Convert.ChangeType(e, e.GetTypeCode()) : given.Value ?? System.DBNull.Value;
                    command.Parameters.Add(parameter);
                }
            }
        }
    }
}
