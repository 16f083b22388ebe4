using System;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Tests.Application.Events
{
    /// <summary>
    /// The events group's tests: each call runs in its own unit of work, as a request would, and
    /// the records a test needs are made with names of their own.
    /// </summary>
    public abstract class EventsTestBase : ApplicationTestBase
    {
        protected static string UniqueName(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>A device of tenant 1 with its uid, as enrolment leaves it.</summary>
        protected Device MakeDevice(DeviceType type, string name, int? parentId = null, int? address = null)
        {
            return UsingDbContext(db =>
            {
                var device = new Device { TenantId = 1, Type = type, Name = name, ParentId = parentId, Address = address, Enabled = true };
                db.Devices.Add(device);
                db.SaveChanges();
                device.DeviceUid = UidHelper.BuildDeviceUid(type, parentId ?? 0, address ?? device.Id);
                return device;
            });
        }

        protected async Task InUnitOfWork(Func<Task> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await action();
                await uow.CompleteAsync();
            }
        }

        protected async Task<T> InUnitOfWork<T>(Func<Task<T>> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                var result = await action();
                await uow.CompleteAsync();
                return result;
            }
        }
    }
}
