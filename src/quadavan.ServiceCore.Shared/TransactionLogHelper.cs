using System.Data.Common;

namespace quadavan.ServiceCore.Shared;
/// <summary>
/// SQL Server helpers that run one after another on the same DbCommand. Each method overwrites
/// CommandText, so the command must not be in use elsewhere at the time.
/// </summary>
public static class TransactionLogHelper
{
    /// <summary>
    /// Gets the current size of the transaction log in megabytes
    /// </summary>
    public static async Task<int> GetCurrentLogSizeMB(DbCommand command)
    {
        // size counts 8 KB pages, so size*8/1024 is MB; 131072 pages give 1024 MB. Only the first
        // log file is counted.
        command.CommandText = @"
            SELECT TOP 1 size * 8 / 1024 
            FROM sys.database_files 
            WHERE type_desc = 'LOG' 
            ORDER BY file_id";

        // The cast throws if no LOG file row is returned, because the scalar is then null.
        return (int)await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Gets the recovery model of the current database
    /// </summary>
    public static async Task<string> GetRecoveryModel(DbCommand command, string databaseName)
    {
        command.CommandText = @"
            SELECT recovery_model_desc 
            FROM sys.databases 
            WHERE name = @dbName";

        // Clears parameters left over from an earlier query that shared this command.
        command.Parameters.Clear();
        var dbParam = command.CreateParameter();
        dbParam.ParameterName = "@dbName";
        dbParam.Value = databaseName;
        command.Parameters.Add(dbParam);

        return (string)await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Gets the logical name of the transaction log file
    /// </summary>
    public static async Task<string> GetLogFileName(DbCommand command)
    {
        command.CommandText = @"
            SELECT TOP 1 name 
            FROM sys.database_files 
            WHERE type_desc = 'LOG' 
            ORDER BY file_id";

        command.Parameters.Clear();
        return (string)await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Backs up transaction log and ensures database has a full backup
    /// </summary>
    public static async Task BackupTransactionLog(DbCommand command, string databaseName)
    {
        // Doubling ] keeps the name inside the bracketed identifier.
        string quotedName = EscapeIdentifier(databaseName);
        // Backing up to the NUL device truncates the log chain and discards the backup data.
        try
        {
            // First attempt - assumes database already has a backup
            command.CommandText = $"BACKUP LOG [{quotedName}] TO DISK = N'NUL'";
            command.Parameters.Clear();
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex) when (ex.Message.Contains("no current database backup"))
        {
            // Database has no backup - create full backup first
            command.CommandText = $"BACKUP DATABASE [{quotedName}] TO DISK = N'NUL'";
            command.Parameters.Clear();
            await command.ExecuteNonQueryAsync();

            // Now backup log
            command.CommandText = $"BACKUP LOG [{quotedName}] TO DISK = N'NUL'";
            command.Parameters.Clear();
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Shrinks the transaction log file to specified target size
    /// </summary>
    public static async Task ShrinkLogFile(DbCommand command, string logFileName, int? targetSizeMB = null)
    {
        // Doubling single quotes keeps the file name inside the N'...' literal.
        string quotedFileName = EscapeLiteral(logFileName);
        // With no target size, SHRINKFILE shrinks to its own default size.
        if (targetSizeMB == null)
            command.CommandText = $"DBCC SHRINKFILE (N'{quotedFileName}')";
        else
            command.CommandText = $"DBCC SHRINKFILE (N'{quotedFileName}', {targetSizeMB})";

        command.Parameters.Clear();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Checks transaction log size and performs backup and shrink if needed
    /// </summary>
    /// <param name="command">SQL command to execute database operations</param>
    /// <param name="databaseName">Name of the database to check</param>
    /// <param name="triggerSizeGB">Size threshold in GB that triggers shrinking</param>
    /// <param name="targetSizeGB">Target size in GB after shrinking</param>
    /// <returns>Tuple indicating if shrink was performed and the sizes</returns>
    public static async Task<(bool shrunk, int currentSizeMB, int targetSizeMB)> CheckAndShrinkIfNeeded(
        DbCommand command,
        string databaseName,
        int triggerSizeGB,
        int targetSizeGB)
    {
        // Ensure minimum sizes
        if (triggerSizeGB < 1)
            triggerSizeGB = 1;

        // A negative target is not clamped and reaches SHRINKFILE as is.
        if (targetSizeGB > triggerSizeGB)
            targetSizeGB = triggerSizeGB;

        // The log size is read before any backup, and the tuple returns that pre-shrink size.
        int currentSizeMB = await GetCurrentLogSizeMB(command);

        // Use the custom trigger size
        int triggerSizeMB = triggerSizeGB * 1024;
        int targetSizeMB = targetSizeGB * 1024;

        if (currentSizeMB > triggerSizeMB)
        {
            string recoveryModel = await GetRecoveryModel(command, databaseName);
            string logFileName = await GetLogFileName(command);

            // Only backup if not in SIMPLE recovery model
            if (recoveryModel != "SIMPLE")
                await BackupTransactionLog(command, databaseName);

            // Use the custom target size
            await ShrinkLogFile(command, logFileName, targetSizeMB);

            return (true, currentSizeMB, targetSizeMB);
        }

        return (false, currentSizeMB, targetSizeMB);
    }

    private static string EscapeIdentifier(string name) => name?.Replace("]", "]]");

    private static string EscapeLiteral(string value) => value?.Replace("'", "''");
}
