/*
 * Extends the application's EF Core context with throttled saving. BulkSaveChanges writes pending
 * changes at most about once every 250 ms and otherwise leaves the write to a one-shot timer that
 * calls it again later. A semaphore makes caller threads and timer callbacks take turns. Static
 * helpers build either this throttled context or a plain one from the configured connection.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public class quadavanServiceDbContext : quadavanDbContext
    {

        Int64 _previousDbUpdate = 0;
        System.Threading.Timer _idleTimer;
        /// <summary>
        /// 2,500,000 ticks make 250 ms, the minimum gap between saves.
        /// </summary>
        const Int64 Tick250ms = 2500000; // tick is 100-nanosec / 10 ooo
        private System.Threading.SemaphoreSlim _semaphore;
        public event EventHandler? SaveChangesCalled;

        private void OnIdleTimer(object? state)
        {
            BulkSaveChanges();
        }

        public quadavanServiceDbContext(DbContextOptions<quadavanDbContext> options)
        : base(options)
        {
            _semaphore = new System.Threading.SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Serialised by the semaphore, since both callers and the idle timer's thread can enter.
        /// Returns 0 when the save is deferred or fails; a failure is logged.
        /// </summary>
        public int BulkSaveChanges()
        {
            _semaphore.Wait();
            int ret = 0;
            // The first call stamps the time as if a save had just happened, so any changes it
            // finds are deferred.
            if (_previousDbUpdate == 0)
            {
                _previousDbUpdate = DateTime.Now.Ticks;
                _idleTimer = new System.Threading.Timer(OnIdleTimer, null, 0, 0);
            }
            if (this.ChangeTracker.HasChanges())
            {
                // Example: last save at 0 ms and a call at 100 ms; 100 is not over 250, so the
                // timer fires at 350 ms, when elapsed time passes 250 and the save runs.
                if (DateTime.Now.Ticks - _previousDbUpdate > Tick250ms)
                {
                    // Change(0, 0) queues one immediate callback, which waits on the semaphore,
                    // then finds the stamp fresh and reschedules only if changes remain.
                    _idleTimer.Change(0, 0);
                    // The stamp moves before saving, so a failed save also waits out the interval
                    // before its retry.
                    _previousDbUpdate = DateTime.Now.Ticks;

                    try
                    {
                        ret = base.SaveChanges();
                        this.OnSaveChangesCalled(new EventArgs());
                    }
                    catch (Exception ex)
                    {
                        // A failed save is logged and retried by the timer after one second.
                        ServiceLogger.Instance.GetLogger()?.LogError("Failed to BulkSaveChanges " + ex.Message);
                        _idleTimer.Change(1000, 0);
                    }
                }
                else
                {
                    _idleTimer.Change(250, 0);
                }
            }
            _semaphore.Release();
            return ret;
        }

        private void OnSaveChangesCalled(EventArgs e)
        {
            SaveChangesCalled?.Invoke(this, e);
        }

        public override void Dispose()
        {
            _idleTimer?.Dispose();
            base.Dispose();
        }

        public override System.Threading.Tasks.ValueTask DisposeAsync()
        {
            _idleTimer?.Dispose();
            return base.DisposeAsync();
        }
        public static quadavanDbContext CreateDbContext()
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, AppSettingsHelper.GetDbConnection()!);
            // Returns the base type, so contexts from this helper have no throttled saving.
            return new quadavanDbContext(builder.Options);
        }

        public static quadavanServiceDbContext CreateDbContextWithBulkSave()
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, AppSettingsHelper.GetDbConnection()!);
            return new quadavanServiceDbContext(builder.Options);
        }
    }
}
