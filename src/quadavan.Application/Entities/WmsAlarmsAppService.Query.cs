using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The alarm rows the alarm list, its counts and its batch actions read: the headers in the
    /// operator's regions and the transaction that is each alarm's current one.
    /// </summary>
    public partial class WmsAlarmsAppService
    {
        /// <summary>
        /// Batch sizes of the selection actions: ids taken per request and selection rows cleared
        /// per call.
        /// </summary>
        private static class Common
        {
            public const int MaxGetCountPerDb = ServiceCoreConsts.BatchLimit;
            public const int MaxFetchPerDb = 100;
        }

        /// <summary>
        /// The list's text filter as the batch actions read it; the batch actions of a request
        /// have none, so they act on the whole selection.
        /// </summary>
        private string _decodedFilter;

        /// <summary>
        /// One row per alarm transaction, with the uid of its alarm.
        /// </summary>
        private class AlarmTransactionRow
        {
            public int AlarmHeaderId { get; set; }
            public string AlarmUid { get; set; }
            public DateTime CreationTime { get; set; }
            public string AlarmDescription { get; set; }
            public short Priority { get; set; }
            public EventCode EventCode { get; set; }
        }

        /// <summary>
        /// The alarm headers in the given regions (and those without a region); all when
        /// regionIds is null (full access).
        /// </summary>
        private IQueryable<AlarmHeader> GetAllAlarmHeaders(List<int> regionIds)
        {
            var query = _alarmRepository.GetAll();
            if (regionIds != null)
            {
                query = query.Where(h => h.RegionId == null || regionIds.Contains(h.RegionId.Value));
            }
            return query;
        }

        /// <summary>
        /// Each alarm's current transaction: the one whose AlarmIndex is the header's.
        /// </summary>
        private IQueryable<AlarmTransactionRow> GetAllAlarmTrans()
        {
            return from t in _alarmTransactionRepository.GetAll()
                   join h in _alarmRepository.GetAll() on t.AlarmHeaderId equals h.Id
                   where t.AlarmIndex == h.AlarmIndex
                   select new AlarmTransactionRow
                   {
                       AlarmHeaderId = t.AlarmHeaderId,
                       AlarmUid = h.AlarmUid,
                       CreationTime = t.CreationTime,
                       AlarmDescription = t.AlarmDescription,
                       Priority = t.Priority,
                       EventCode = t.EventCode
                   };
        }

        /// <summary>
        /// The tenants whose alarms the operator sees: the session's tenant (null for the host).
        /// </summary>
        private Task<List<int?>> GetTenantIdsFilterAsync(bool includeSessionTenant)
        {
            var tenantIds = new List<int?>();
            if (includeSessionTenant)
            {
                tenantIds.Add(AbpSession.TenantId);
            }
            return Task.FromResult(tenantIds);
        }

        /// <summary>
        /// The operator's user id; 0 without a logged-in user unless required.
        /// </summary>
        private int GetUserId(bool required)
        {
            if (required)
            {
                return (int)AbpSession.GetUserId();
            }
            return (int)(AbpSession.UserId ?? 0);
        }
    }
}
