using System;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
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

        /// <summary>A user of tenant 1 whose one role grants only the given permission.</summary>
        protected Task<long> MakeUserWithOnly(string permission)
        {
            var name = "only" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return InUnitOfWork(async () =>
            {
                var role = new Role(1, name, name);
                (await Resolve<RoleManager>().CreateAsync(role)).CheckErrors();
                await Resolve<IUnitOfWorkManager>().Current.SaveChangesAsync();
                await Resolve<RoleManager>().GrantPermissionAsync(role, Resolve<IPermissionManager>().GetPermission(permission));
                var user = new User { TenantId = 1, UserName = name, Name = "Only", Surname = "One", EmailAddress = name + "@example.com", IsActive = true };
                (await Resolve<UserManager>().CreateAsync(user, "Only-123")).CheckErrors();
                await Resolve<IUnitOfWorkManager>().Current.SaveChangesAsync();
                (await Resolve<UserManager>().AddToRoleAsync(user, role.Name)).CheckErrors();
                return user.Id;
            });
        }
    }
}
