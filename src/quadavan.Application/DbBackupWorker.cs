/*
 * Periodically backs up the application's SQL Server database to one file on disk, driven by an
 * ABP timer. The constructor reads the period, the enable flag and the backup folder from
 * configuration, and takes the database name from the connection string. On each tick DoWork
 * returns at once unless backups are enabled; otherwise it passes the stored connection string and
 * path to BackupDatabase.
 */
using System;
using Microsoft.Data.SqlClient;
using System.IO;
using Abp.Dependency;
using Abp.Logging;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using quadavan.Configuration;
using quadavan.ServiceCore.Shared;

namespace quadavan;

public class DbBackupWorker : PeriodicBackgroundWorkerBase, ISingletonDependency
{
    /// <summary>
    /// Default period of 43,200,000 ms, kept when IntervalInMinutes is missing or not an integer.
    /// </summary>
    private const int CheckPeriodAsMilliseconds = 12 * 60 * 60 * 1000;//Runs every 12 hrs

    private readonly string _dbName;
    private readonly string _connectionString;
    private readonly string _backupPath;

    public bool IsEnabled { get; }
    public DbBackupWorker(AbpTimer timer, IAppConfigurationAccessor configurationAccessor) : base(timer)
    {
        Timer.Period = CheckPeriodAsMilliseconds;

        if (int.TryParse(configurationAccessor.Configuration["App:PeriodicDbBackup:IntervalInMinutes"], out var period))
        {
            // Minutes to milliseconds, e.g. 30 gives 1,800,000.
            Timer.Period = period * 60 * 1000;
        }

        Timer.RunOnStart = true;
        // Only the exact text "True" enables backups; "true" or a missing key leaves them off.
        IsEnabled = configurationAccessor.Configuration["App:PeriodicDbBackup:IsEnabled"] == bool.TrueString;

        _connectionString = AppSettingsHelper.GetDbConnection();
        var connectionString = new SqlConnectionStringBuilder(_connectionString);
        // The catalog name also names the file, e.g. catalog Main gives Main.bck.
        _dbName = connectionString.InitialCatalog;

        var fileName = $"{_dbName}.bck";
        var backupFolder = configurationAccessor.Configuration["App:PeriodicDbBackup:BackupFolder"];
        // Without a BackupFolder setting, _backupPath stays null and is sent as DBNull.
        if (backupFolder != null)
        {
            _backupPath =  Path.Combine(backupFolder, fileName);
        }
    }

    protected override void DoWork()
    {
        if (!IsEnabled)
        {
            return;
        }

        BackupDatabase(_connectionString, _backupPath);
    }

    public void BackupDatabase(string connectionString, string backupPath)
    {
        try
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // WITH INIT overwrites earlier backup sets in the file, so each run replaces the
                // last backup at that path.
                using (var command = new SqlCommand("BACKUP DATABASE @dbName TO DISK = @backupPath WITH INIT", connection))
                {
                    command.Parameters.AddWithValue("@dbName", (object)_dbName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@backupPath", (object)backupPath ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from opening the connection, is logged with the
            // database name and path rather than rethrown.
            Logger.Log(Abp.Logging.LogSeverity.Error, $"An error occured while backing up DATABASE {_dbName} TO DISK = '{backupPath}.'", ex);
        }
    }
}
