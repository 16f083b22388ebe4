using System;
using System.Threading.Tasks;

namespace quadavan.ServiceCore.Shared;

public class ToastNotificationMsg
{
    public long UserId { get; set; }
    public int? TenantId { get; set; }
    public string ResourceTextMessage { get; set; }
}

/// <summary>
/// Every helper overwrites CommandText on the caller's command, so the command's earlier text and
/// parameters do not survive a call.
/// </summary>
public static class TransactionLogHelper
{
    /// <summary>
    /// Gets the current transaction log size in MB
    /// </summary>
    public static async Task<int> GetCurrentLogSizeMB(System.Data.Common.DbCommand command)
    {
        // size counts 8 KB pages, so size*8/1024 gives whole MB, truncated. For example, 1,310,720
        // pages gives 10240 MB.
        command.CommandText = "SELECT TOP 1 size * 8 / 1024 FROM sys.database_files WHERE type_desc = 'LOG' ORDER BY file_id";
        var result = await command.ExecuteScalarAsync();
        return (int)result;
    }

    /// <summary>
    /// Gets the database recovery model
    /// </summary>
    public static async Task<string> GetRecoveryModel(System.Data.Common.DbCommand command, string databaseName)
    {
        command.CommandText = "SELECT recovery_model_desc FROM sys.databases WHERE name = @dbName";
        // The command is reused, so parameters left by earlier calls are removed before @dbName is
        // added.
        command.Parameters.Clear();
        var param = command.CreateParameter();
        param.ParameterName = "@dbName";
        param.Value = databaseName;
        command.Parameters.Add(param);
        
        var result = await command.ExecuteScalarAsync();
        return (string)result;
    }

    /// <summary>
    /// Gets the logical name of the transaction log file
    /// </summary>
    public static async Task<string> GetLogFileName(System.Data.Common.DbCommand command)
    {
        command.CommandText = "SELECT TOP 1 name FROM sys.database_files WHERE type_desc = 'LOG' ORDER BY file_id";
        // Removes the @dbName parameter that GetRecoveryModel leaves on the shared command.
        command.Parameters.Clear();
        var result = await command.ExecuteScalarAsync();
        return (string)result;
    }

    /// <summary>
    /// Backs up the transaction log to NUL device. If no full backup exists, performs a full backup first.
    /// </summary>
    public static async Task BackupTransactionLog(System.Data.Common.DbCommand command, string databaseName)
    {
        // Doubling ']' keeps the name inside the bracket-quoted identifier.
        var quotedName = databaseName?.Replace("]", "]]");
        // A log backup needs an earlier full backup. Only failures whose message contains "no
        // current database backup" take the full-backup-then-retry path; all others propagate.
        try
        {
            // Writing to NUL discards the backup data, but the backup still lets the log space be
            // reused.
            command.CommandText = $"BACKUP LOG [{quotedName}] TO DISK = N'NUL'";
            command.Parameters.Clear();
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex) when (ex.Message.Contains("no current database backup"))
        {
            // Need to take a full backup first
            command.CommandText = $"BACKUP DATABASE [{quotedName}] TO DISK = N'NUL'";
            command.Parameters.Clear();
            await command.ExecuteNonQueryAsync();
            
            // Now try log backup again
            command.CommandText = $"BACKUP LOG [{quotedName}] TO DISK = N'NUL'";
            command.Parameters.Clear();
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Shrinks the transaction log file to a specified target size or truncate only
    /// </summary>
    /// <param name="command">Database command</param>
    /// <param name="logFileName">Logical log file name</param>
    /// <param name="targetSizeMB">Target size in MB. If null, performs TRUNCATEONLY</param>
    public static async Task ShrinkLogFile(System.Data.Common.DbCommand command, string logFileName, int? targetSizeMB)
    {
        // Doubling single quotes keeps the name inside the N'...' literal.
        var quotedName = logFileName?.Replace("'", "''");
        command.CommandText = targetSizeMB.HasValue
            ? $"DBCC SHRINKFILE (N'{quotedName}', {targetSizeMB.Value})"
            : $"DBCC SHRINKFILE (N'{quotedName}')";
        command.Parameters.Clear();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Checks if log file exceeds trigger and shrinks it to target if needed.
    /// </summary>
    /// <param name="command">Database command</param>
    /// <param name="databaseName">Name of the database</param>
    /// <param name="triggerSizeGB">Trigger shrink when log file size exceeds this value in GB</param>
    /// <param name="targetSizeGB">Target size to shrink to in GB (should be less than trigger)</param>
    /// <returns>True if shrink was performed, false otherwise</returns>
    public static async Task<(bool wasShrunk, int currentSizeMB, int targetSizeMB)> 
        CheckAndShrinkIfNeeded(System.Data.Common.DbCommand command, string databaseName, int triggerSizeGB, int targetSizeGB)
    {
        // Validate inputs
        if (triggerSizeGB < 1) triggerSizeGB = 1;
        // The target is capped at the trigger and never raised, so a target of 0 passes straight
        // through to the shrink.
        if (targetSizeGB > triggerSizeGB) targetSizeGB = triggerSizeGB;

        var currentSizeMB = await GetCurrentLogSizeMB(command);
        // Example: a trigger of 10 GB is 10240 MB, and the shrink runs only when the current size
        // is strictly above that.
        var triggerSizeMB = triggerSizeGB * 1024;
        var targetSizeMB = targetSizeGB * 1024;
        
        if (currentSizeMB > triggerSizeMB)
        {
            var recoveryModel = await GetRecoveryModel(command, databaseName);
            // Both lookups run on the same command before any backup changes its text.
            var logFileName = await GetLogFileName(command);
            
            // Backup log to clear it (only if not SIMPLE recovery model)
            if (recoveryModel != "SIMPLE")
            {
                // BACKUP LOG is rejected under SIMPLE recovery, where the log truncates at
                // checkpoints instead.
                await BackupTransactionLog(command, databaseName);
            }
            
            // Shrink to target size
            await ShrinkLogFile(command, logFileName, targetSizeMB);
            // currentSizeMB is the size measured before the shrink. targetSizeMB is the clamped
            // value and is returned even when nothing was shrunk.
            return (true, currentSizeMB, targetSizeMB);
        }
        
        return (false, currentSizeMB, targetSizeMB);
    }
}
