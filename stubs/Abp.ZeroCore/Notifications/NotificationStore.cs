// Stand-in for the Abp.ZeroCore package (not served here): ABP's INotificationStore on the database (AbpNotifications, AbpTenantNotifications, AbpUserNotifications, AbpNotificationSubscriptions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading;

namespace Abp.Notifications
{
    /// <summary>Keeps published notifications, their per-user copies and the subscriptions (registered by AbpZeroCoreModule in place of ABP's null store).</summary>
    public class NotificationStore : INotificationStore
    {
        private readonly IRepository<NotificationInfo, Guid> _notificationRepository;
        private readonly IRepository<TenantNotificationInfo, Guid> _tenantNotificationRepository;
        private readonly IRepository<UserNotificationInfo, Guid> _userNotificationRepository;
        private readonly IRepository<NotificationSubscriptionInfo, Guid> _subscriptionRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public NotificationStore(
            IRepository<NotificationInfo, Guid> notificationRepository,
            IRepository<TenantNotificationInfo, Guid> tenantNotificationRepository,
            IRepository<UserNotificationInfo, Guid> userNotificationRepository,
            IRepository<NotificationSubscriptionInfo, Guid> subscriptionRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _notificationRepository = notificationRepository;
            _tenantNotificationRepository = tenantNotificationRepository;
            _userNotificationRepository = userNotificationRepository;
            _subscriptionRepository = subscriptionRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>Runs the action in a unit of work whose tenant is <paramref name="tenantId"/> (or with the tenant filter off when <paramref name="allTenants"/>).</summary>
        private async Task<T> InUowAsync<T>(int? tenantId, bool allTenants, Func<Task<T>> action)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                T result;
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                using (allTenants ? _unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant) : null)
                {
                    result = await action();
                    await _unitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
                return result;
            }
        }

        private Task InUowAsync(int? tenantId, bool allTenants, Func<Task> action)
        {
            return InUowAsync(tenantId, allTenants, async () =>
            {
                await action();
                return true;
            });
        }

        public virtual Task InsertSubscriptionAsync(NotificationSubscriptionInfo subscription)
        {
            return InUowAsync(subscription.TenantId, false, () => _subscriptionRepository.InsertAsync(subscription));
        }

        public virtual void InsertSubscription(NotificationSubscriptionInfo subscription)
        {
            AsyncHelper.RunSync(() => InsertSubscriptionAsync(subscription));
        }

        public virtual Task DeleteSubscriptionAsync(UserIdentifier user, string notificationName, string entityTypeName, string entityId)
        {
            return InUowAsync(user.TenantId, false, () => _subscriptionRepository.DeleteAsync(s =>
                s.UserId == user.UserId && s.NotificationName == notificationName && s.EntityTypeName == entityTypeName && s.EntityId == entityId));
        }

        public virtual void DeleteSubscription(UserIdentifier user, string notificationName, string entityTypeName, string entityId)
        {
            AsyncHelper.RunSync(() => DeleteSubscriptionAsync(user, notificationName, entityTypeName, entityId));
        }

        public virtual Task InsertNotificationAsync(NotificationInfo notification)
        {
            return InUowAsync(null, false, () => _notificationRepository.InsertAsync(notification));
        }

        public virtual void InsertNotification(NotificationInfo notification)
        {
            AsyncHelper.RunSync(() => InsertNotificationAsync(notification));
        }

        public virtual Task<NotificationInfo> GetNotificationOrNullAsync(Guid notificationId)
        {
            return InUowAsync(null, false, () => _notificationRepository.FirstOrDefaultAsync(notificationId));
        }

        public virtual NotificationInfo GetNotificationOrNull(Guid notificationId)
        {
            return AsyncHelper.RunSync(() => GetNotificationOrNullAsync(notificationId));
        }

        public virtual Task InsertUserNotificationAsync(UserNotificationInfo userNotification)
        {
            return InUowAsync(userNotification.TenantId, false, () => _userNotificationRepository.InsertAsync(userNotification));
        }

        public virtual void InsertUserNotification(UserNotificationInfo userNotification)
        {
            AsyncHelper.RunSync(() => InsertUserNotificationAsync(userNotification));
        }

        public virtual Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return InUowAsync(null, true, () => Task.FromResult(SubscriptionQuery(notificationName, entityTypeName, entityId, targetNotifiers).ToList()));
        }

        public virtual List<NotificationSubscriptionInfo> GetSubscriptions(string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return AsyncHelper.RunSync(() => GetSubscriptionsAsync(notificationName, entityTypeName, entityId, targetNotifiers));
        }

        public virtual Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(int?[] tenantIds, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            // This stub runs one query with the unit of work on the host and the tenant filter
            // off, then keeps the rows whose TenantId is in the array. Abp.ZeroCore's store
            // instead queries each tenant id in turn, with the unit of work set to that tenant.
            return InUowAsync(null, true, () => Task.FromResult(SubscriptionQuery(notificationName, entityTypeName, entityId, targetNotifiers)
                .Where(s => tenantIds.Contains(s.TenantId)).ToList()));
        }

        public virtual List<NotificationSubscriptionInfo> GetSubscriptions(int?[] tenantIds, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return AsyncHelper.RunSync(() => GetSubscriptionsAsync(tenantIds, notificationName, entityTypeName, entityId, targetNotifiers));
        }

        public virtual Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(UserIdentifier user)
        {
            return InUowAsync(user.TenantId, false, () => _subscriptionRepository.GetAllListAsync(s => s.UserId == user.UserId));
        }

        public virtual List<NotificationSubscriptionInfo> GetSubscriptions(UserIdentifier user)
        {
            return AsyncHelper.RunSync(() => GetSubscriptionsAsync(user));
        }

        public virtual Task<bool> IsSubscribedAsync(UserIdentifier user, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return InUowAsync(user.TenantId, false, () => Task.FromResult(SubscriptionQuery(notificationName, entityTypeName, entityId, targetNotifiers)
                .Any(s => s.UserId == user.UserId)));
        }

        public virtual bool IsSubscribed(UserIdentifier user, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return AsyncHelper.RunSync(() => IsSubscribedAsync(user, notificationName, entityTypeName, entityId, targetNotifiers));
        }

        public virtual Task UpdateUserNotificationStateAsync(int? tenantId, Guid userNotificationId, UserNotificationState state)
        {
            return InUowAsync(tenantId, false, async () =>
            {
                var userNotification = await _userNotificationRepository.FirstOrDefaultAsync(userNotificationId);
                if (userNotification != null)
                {
                    userNotification.State = state;
                }
            });
        }

        public virtual void UpdateUserNotificationState(int? tenantId, Guid userNotificationId, UserNotificationState state)
        {
            AsyncHelper.RunSync(() => UpdateUserNotificationStateAsync(tenantId, userNotificationId, state));
        }

        public virtual Task UpdateAllUserNotificationStatesAsync(UserIdentifier user, UserNotificationState state)
        {
            return InUowAsync(user.TenantId, false, async () =>
            {
                foreach (var userNotification in await _userNotificationRepository.GetAllListAsync(n => n.UserId == user.UserId))
                {
                    userNotification.State = state;
                }
            });
        }

        public virtual void UpdateAllUserNotificationStates(UserIdentifier user, UserNotificationState state)
        {
            AsyncHelper.RunSync(() => UpdateAllUserNotificationStatesAsync(user, state));
        }

        public virtual Task DeleteUserNotificationAsync(int? tenantId, Guid userNotificationId)
        {
            return InUowAsync(tenantId, false, () => _userNotificationRepository.DeleteAsync(userNotificationId));
        }

        public virtual void DeleteUserNotification(int? tenantId, Guid userNotificationId)
        {
            AsyncHelper.RunSync(() => DeleteUserNotificationAsync(tenantId, userNotificationId));
        }

        public virtual Task DeleteAllUserNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            return InUowAsync(user.TenantId, false, async () =>
            {
                foreach (var userNotification in UserNotificationQuery(user, state, startDate, endDate).ToList())
                {
                    await _userNotificationRepository.DeleteAsync(userNotification);
                }
            });
        }

        public virtual void DeleteAllUserNotifications(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            AsyncHelper.RunSync(() => DeleteAllUserNotificationsAsync(user, state, startDate, endDate));
        }

        public virtual Task<List<UserNotificationInfoWithNotificationInfo>> GetUserNotificationsWithNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, int skipCount = 0, int maxResultCount = int.MaxValue, DateTime? startDate = null, DateTime? endDate = null)
        {
            return InUowAsync(user.TenantId, false, () =>
            {
                var list = (from un in UserNotificationQuery(user, state, startDate, endDate)
                            join tn in _tenantNotificationRepository.GetAll() on un.TenantNotificationId equals tn.Id
                            orderby un.CreationTime descending
                            select new { un, tn })
                    .Skip(skipCount).Take(maxResultCount).ToList()
                    .Select(x => new UserNotificationInfoWithNotificationInfo(x.un, x.tn)).ToList();
                return Task.FromResult(list);
            });
        }

        public virtual List<UserNotificationInfoWithNotificationInfo> GetUserNotificationsWithNotifications(UserIdentifier user, UserNotificationState? state = null, int skipCount = 0, int maxResultCount = int.MaxValue, DateTime? startDate = null, DateTime? endDate = null)
        {
            return AsyncHelper.RunSync(() => GetUserNotificationsWithNotificationsAsync(user, state, skipCount, maxResultCount, startDate, endDate));
        }

        public virtual Task<int> GetUserNotificationCountAsync(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            return InUowAsync(user.TenantId, false, () => Task.FromResult(UserNotificationQuery(user, state, startDate, endDate).Count()));
        }

        public virtual int GetUserNotificationCount(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            return AsyncHelper.RunSync(() => GetUserNotificationCountAsync(user, state, startDate, endDate));
        }

        public virtual Task<UserNotificationInfoWithNotificationInfo> GetUserNotificationWithNotificationOrNullAsync(int? tenantId, Guid userNotificationId)
        {
            return InUowAsync(tenantId, false, async () =>
            {
                var userNotification = await _userNotificationRepository.FirstOrDefaultAsync(userNotificationId);
                if (userNotification == null)
                {
                    return null;
                }

                var tenantNotification = await _tenantNotificationRepository.FirstOrDefaultAsync(userNotification.TenantNotificationId);
                return tenantNotification == null ? null : new UserNotificationInfoWithNotificationInfo(userNotification, tenantNotification);
            });
        }

        public virtual UserNotificationInfoWithNotificationInfo GetUserNotificationWithNotificationOrNull(int? tenantId, Guid userNotificationId)
        {
            return AsyncHelper.RunSync(() => GetUserNotificationWithNotificationOrNullAsync(tenantId, userNotificationId));
        }

        public virtual Task InsertTenantNotificationAsync(TenantNotificationInfo tenantNotificationInfo)
        {
            return InUowAsync(tenantNotificationInfo.TenantId, false, () => _tenantNotificationRepository.InsertAsync(tenantNotificationInfo));
        }

        public virtual void InsertTenantNotification(TenantNotificationInfo tenantNotificationInfo)
        {
            AsyncHelper.RunSync(() => InsertTenantNotificationAsync(tenantNotificationInfo));
        }

        public virtual Task DeleteNotificationAsync(NotificationInfo notification)
        {
            return InUowAsync(null, false, () => _notificationRepository.DeleteAsync(notification.Id));
        }

        public virtual void DeleteNotification(NotificationInfo notification)
        {
            AsyncHelper.RunSync(() => DeleteNotificationAsync(notification));
        }

        /// <summary>The user's notifications still queued (IsPublished false) and those already given to the tenant (true).</summary>
        public virtual Task<List<GetNotificationsCreatedByUserOutput>> GetNotificationsPublishedByUserAsync(UserIdentifier user, string notificationName, DateTime? startDate, DateTime? endDate)
        {
            return InUowAsync(user.TenantId, false, () =>
            {
                var queued = _notificationRepository.GetAll()
                    .Where(n => n.CreatorUserId == user.UserId && n.NotificationName == notificationName)
                    .Where(n => (!startDate.HasValue || n.CreationTime >= startDate) && (!endDate.HasValue || n.CreationTime <= endDate))
                    .ToList()
                    .Select(n => new GetNotificationsCreatedByUserOutput
                    {
                        NotificationName = n.NotificationName, Data = n.Data, DataTypeName = n.DataTypeName,
                        Severity = n.Severity, IsPublished = false, CreationTime = n.CreationTime
                    });
                var published = _tenantNotificationRepository.GetAll()
                    .Where(n => n.CreatorUserId == user.UserId && n.NotificationName == notificationName)
                    .Where(n => (!startDate.HasValue || n.CreationTime >= startDate) && (!endDate.HasValue || n.CreationTime <= endDate))
                    .ToList()
                    .Select(n => new GetNotificationsCreatedByUserOutput
                    {
                        NotificationName = n.NotificationName, Data = n.Data, DataTypeName = n.DataTypeName,
                        Severity = n.Severity, IsPublished = true, CreationTime = n.CreationTime
                    });
                return Task.FromResult(queued.Concat(published).OrderByDescending(n => n.CreationTime).ToList());
            });
        }

        private IQueryable<NotificationSubscriptionInfo> SubscriptionQuery(string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            var query = _subscriptionRepository.GetAll()
                .Where(s => s.NotificationName == notificationName && s.EntityTypeName == entityTypeName && s.EntityId == entityId);
            if (!string.IsNullOrEmpty(targetNotifiers))
            {
                query = query.Where(s => s.TargetNotifiers == null || s.TargetNotifiers == "" || s.TargetNotifiers.Contains(targetNotifiers));
            }

            return query;
        }

        private IQueryable<UserNotificationInfo> UserNotificationQuery(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            return _userNotificationRepository.GetAll()
                .Where(n => n.UserId == user.UserId)
                .Where(n => !state.HasValue || n.State == state.Value)
                .Where(n => (!startDate.HasValue || n.CreationTime >= startDate) && (!endDate.HasValue || n.CreationTime <= endDate));
        }
    }
}
