using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Localization;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    /// <summary>
    /// The audit record being built (_umsAuditInfo), the fields left out of the JSON diffs, the
    /// sending of the record to the event service, and the change logs and name look-ups that the
    /// app services call on AuditHelper directly.
    /// </summary>
    public partial class AuditHelper
    {
        /// <summary>The record the Init* call of a helper started; null until then.</summary>
        protected UmsAuditInfo _umsAuditInfo;

        /// <summary>Field names (as DoJsonDiff writes them) that are not logged.</summary>
        protected List<string> _excludeProp = new List<string>();

        protected ILocalizationManager _localizationManager;

        public AuditHelper()
        {
        }

        public AuditHelper(ILocalizationManager localizationManager)
        {
            _localizationManager = localizationManager;
            _localizationSource = localizationManager.GetSource(quadavanConsts.LocalizationSourceName);
        }

        public UmsAuditInfo GetUmsAuditInfo()
        {
            return _umsAuditInfo;
        }

        /// <summary>
        /// Leaves a field out of the change logs that the JSON diffs write.
        /// </summary>
        public void AddExcludeProp(string fieldName)
        {
            if (!_excludeProp.Contains(fieldName))
            {
                _excludeProp.Add(fieldName);
            }
        }

        /// <summary>
        /// Sends the record that the Init* call started; nothing is sent when none was started.
        /// </summary>
        public Task SendAuditLog()
        {
            return SendAuditLog(_umsAuditInfo);
        }

        /// <summary>
        /// One audit event per change log, or one event with the record's OtherInfo when it has no
        /// change logs (an add or a delete).
        /// </summary>
        public static async Task SendAuditLog(UmsAuditInfo auditInfo)
        {
            if (auditInfo == null)
            {
                return;
            }

            if (auditInfo.ChangeLogs == null || auditInfo.ChangeLogs.Count == 0)
            {
                await EventServiceClient.RaiseAuditLogEventAsync(auditInfo, null);
                return;
            }

            foreach (var changeLog in auditInfo.ChangeLogs)
            {
                await EventServiceClient.RaiseAuditLogEventAsync(auditInfo, changeLog);
            }
        }

        public static void AddTextChangeLog(string fieldName, string newValue, string oldValue, UmsAuditInfo auditInfo)
        {
            if (auditInfo != null && (newValue ?? "") != (oldValue ?? ""))
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = fieldName, Old = oldValue ?? "", New = newValue ?? "" });
            }
        }

        /// <summary>
        /// A changed secret is logged without its values.
        /// </summary>
        public static void AddSecretFieldChangeLog(string newValue, string oldValue, string fieldName, UmsAuditInfo auditInfo)
        {
            if (auditInfo != null && (newValue ?? "") != (oldValue ?? ""))
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = fieldName, Old = "*", New = "*" });
            }
        }

        public static void AddRegionChangeLog(int? newRegionId, int? oldRegionId, UmsAuditInfo auditInfo)
        {
            if (auditInfo != null && newRegionId != oldRegionId)
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = "Region", Old = GetRegionName(oldRegionId), New = GetRegionName(newRegionId) });
            }
        }

        public static void AddSiteChangeLog(int? newSiteId, int? oldSiteId, UmsAuditInfo auditInfo)
        {
            if (auditInfo != null && newSiteId != oldSiteId)
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = "Site", Old = GetSiteName(oldSiteId), New = GetSiteName(newSiteId) });
            }
        }

        /// <summary>
        /// The region's name, "None" for no region; read through db when given, else through the
        /// region repository (inside the caller's unit of work).
        /// </summary>
        public static string GetRegionName(int? regionId, quadavanDbContext db = null)
        {
            if (!regionId.HasValue)
            {
                return "None";
            }

            var name = db != null
                ? db.Regions.Where(r => r.Id == regionId.Value).Select(r => r.Name).FirstOrDefault()
                : IocManager.Instance.Resolve<IRepository<Region>>().GetAll().Where(r => r.Id == regionId.Value).Select(r => r.Name).FirstOrDefault();
            return name ?? regionId.Value.ToString();
        }

        public static string GetSiteName(int? siteId, quadavanDbContext db = null)
        {
            if (!siteId.HasValue)
            {
                return "None";
            }

            var name = db != null
                ? db.Sites.Where(s => s.Id == siteId.Value).Select(s => s.Name).FirstOrDefault()
                : IocManager.Instance.Resolve<IRepository<Site>>().GetAll().Where(s => s.Id == siteId.Value).Select(s => s.Name).FirstOrDefault();
            return name ?? siteId.Value.ToString();
        }

        /// <summary>
        /// The operator's user name; the id when there is no such user.
        /// </summary>
        public static string GetUserName(int userId, quadavanDbContext db = null)
        {
            var name = db != null
                ? db.Users.Where(u => u.Id == userId).Select(u => u.UserName).FirstOrDefault()
                : IocManager.Instance.Resolve<IRepository<User, long>>().GetAll().Where(u => u.Id == userId).Select(u => u.UserName).FirstOrDefault();
            return name ?? userId.ToString();
        }

        /// <summary>
        /// The device's name, or null when there is no such device.
        /// </summary>
        public static string GetDeviceNameById(int deviceId)
        {
            return IocManager.Instance.Resolve<IRepository<Device>>().GetAll()
                .Where(d => d.Id == deviceId).Select(d => d.Name).FirstOrDefault();
        }
    }
}
