using System.Text.Json;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.Entities;
using Microsoft.EntityFrameworkCore;

using Helpers = quadavan.ServiceCore.Shared;
namespace quadavan.Services
{
    //typical worker class for a worker thread which handles an assigned task ( either applying device configurations or device status retrieval) and return the results back to caller askin the worker task
    internal class ImportDevicesWorker : IWorkerTask
    {
        protected CancellationTokenSource _tokenSource = new CancellationTokenSource();
        //add reference to check for cancellation only periodaically 
        protected string _uid;
        //in case of tcs based method, tcs is required to set the exception or completion result
        //it is nullable because this class is also used as  a based for common worker task model
        protected ImportDevicesMsg _importDevicesMsg;
        protected TaskCompletionSource<string> _tcs;
        private readonly ILogger _logger;
        public event EventHandler<WorkerEventArgs> TaskCompleted;
        public event EventHandler<WorkerStartedEventArgs> TaskStarted;
        public ImportDevicesWorker(string panelUid, ImportDevicesMsg importDevicesMsg, TaskCompletionSource<string> tcs, ILogger logger)
        {
            _tcs = tcs;
            _logger = logger;
            _uid = panelUid;
            _importDevicesMsg = importDevicesMsg;
        }

        public void StartTask()
        {
            // The cancellation token only stops the task if it is cancelled before the task
            // starts; after that cancellation is seen only at the two explicit checks.
            Task.Factory.StartNew(() => this.QueWorkerTask(), _tokenSource.Token)
                .ContinueWith(t =>
                {
                    if (t.IsCanceled)
                        _tcs?.TrySetCanceled();
                    else if (t.IsFaulted)
                    {
                        _logger.LogError(t.Exception, $"{this} failed for {_uid}");
                        _tcs?.TrySetException(t.Exception.InnerExceptions);
                    }
                    OnTaskCompleted(new WorkerEventArgs(_uid));
                }, TaskContinuationOptions.NotOnRanToCompletion);
        }
        private void QueWorkerTask()
        {
            // TaskStarted fires before the first cancellation check, so listeners get the
            // completion source even for a worker cancelled before it runs.
            this.OnTaskStart(new WorkerStartedEventArgs(_tcs));

            _tokenSource.Token.ThrowIfCancellationRequested();
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Auto change detection is turned off; entities are only added through Add and
                // removed through RemoveRange, so tracking still picks them up.
                db.ChangeTracker.AutoDetectChangesEnabled = false;
                //firstly remove all existing devices under this controller
                var existingDevices = db.Devices.Where(e => e.ParentId == _importDevicesMsg.ControllerId);
                // Every existing child device of the controller is deleted and saved before the
                // import, inside one transaction, so a failure part way leaves the existing devices
                // in place.
                using var transaction = db.Database.BeginTransaction();
                db.RemoveRange(existingDevices);
                db.SaveChanges();

                foreach (var device in _importDevicesMsg.ImportDevices)
                {
                    Device newDevice = new Device
                    {
                        Address = device.Address,
                        Name = device.Name,
                        Type = device.Type,
                        ParentId = _importDevicesMsg.ControllerId,
                        CreationTime = DateTime.Now,
                        RegionId = _importDevicesMsg.RegionId,
                        SiteId = _importDevicesMsg.SiteId,
                        TenantId = _importDevicesMsg.TenantId,
                        DeviceUid = device.ParentAddress is not null && device.ParentAddress > 0 ? Helpers.UidHelper.BuildDeviceUid(device.Type, _importDevicesMsg.ControllerId,
                            (int)device.ParentAddress, device.Address) : Helpers.UidHelper.BuildDeviceUid(device.Type, _importDevicesMsg.ControllerId, device.Address)
                    };
                    db.Devices.Add(newDevice);
                    // Saving each device on its own is what assigns newDevice.Id, which the
                    // control-command config row below needs.
                    db.SaveChanges();
                    //process control commands in each device
                    if (device.ControlCommands != null && device.ControlCommands.Count > 0)
                    {
                        DeviceConfig controlCommands = new DeviceConfig();
                        controlCommands.DeviceId = newDevice.Id;
                        controlCommands.TenantId = newDevice.TenantId;
                        controlCommands.ConfigData = JsonSerializer.Serialize(device.ControlCommands);
                        controlCommands.SubType = (int)DeviceConfigDataType.ControlCommands;
                        db.DeviceConfigs.Add(controlCommands);
                        db.SaveChanges();
                    }
                }                 

                transaction.Commit();
            }

            // Cancellation during the import is only noticed here, after all rows are written, and
            // TaskCompleted is then raised by StartTask's continuation.
            if (_tokenSource.Token.IsCancellationRequested)
                _tokenSource.Token.ThrowIfCancellationRequested();

            this.OnTaskCompleted(new WorkerEventArgs(_uid));
        }

        protected virtual void OnTaskCompleted(WorkerEventArgs e)
        {
            _logger.LogInformation($"{this} complete for {e.DeviceUid}");
            TaskCompleted?.Invoke(this, e);
        }
        protected virtual void OnTaskStart(WorkerStartedEventArgs e)
        {
            _logger.LogInformation($"{this} start");
            TaskStarted?.Invoke(this, e);
        }
        public void CancelTask()
        {
            _tokenSource.Cancel();
        }

    }
}
