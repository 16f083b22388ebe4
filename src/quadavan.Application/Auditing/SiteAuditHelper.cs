/*
 * Records site changes for auditing. InitSiteAudit creates _umsAuditInfo with an empty ChangeLogs
 * list and a chosen action type, which defaults to Modified. The Add methods then append
 * Field/Old/New entries, each only when the value differs, so InitSiteAudit must run first.
 * AddSiteChangesLog compares name, location and contact in that order. AddDeviceSiteIdChangedLog
 * logs a device moving between sites.
 */
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class SiteAuditHelper : AuditHelper
    {
        public SiteAuditHelper()
        {

        }

        public void InitSiteAudit(CreateOrEditSiteDto input, Site site, int operatorId, DbActionType actionType = DbActionType.Modified)
        {
            // The id comes from the DTO when one is given, otherwise from the site. With no id,
            // nothing is created.
            int? id = input != null ? input.Id : site?.Id;
            if (id.HasValue)
            {
                var EventUid = UidHelper.BuildDeviceUid(DeviceType.Site, 0, id.Value);
                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = operatorId,
                    DeviceName = input != null ? input.Name : site.Name,
                    EventUid = EventUid,
                    DeviceType = DeviceType.Site,
                    DbActionType = actionType,
                    ChangeLogs = new System.Collections.Generic.List<ChangeLog>()
                };
            }
        }

        public void AddSiteNameChangeLog(CreateOrEditSiteDto input, Site site)
        {
            // Only a non-null DTO whose Name differs from the stored site adds an entry.
            if (input != null && input.Name != site.Name)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Name", Old = site.Name, New = input.Name });
            }
        }

        public void AddSiteLocationChangeLog(CreateOrEditSiteDto input, Site site)
        {
            if (input != null && input.Location != site.Location)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Location", Old = site.Location, New = input.Location });
            }
        }

        public void AddSiteContactChangeLog(CreateOrEditSiteDto input, Site site)
        {
            if (input != null && input.Contact != site.Contact)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Contact", Old = site.Contact, New = input.Contact });
            }
        }

        internal void AddDeviceSiteIdChangedLog(string deviceName, string oldSiteName, string newSiteName)
        {
            // The field label includes the device name. For example, "Door 1" gives "Site of Door
            // 1".
            if (oldSiteName != newSiteName)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Site of " + deviceName, Old = oldSiteName, New = newSiteName });
            }
        }

        internal void AddSiteChangesLog(CreateOrEditSiteDto input, Site site)
        {
            AddSiteNameChangeLog(input, site);
            AddSiteLocationChangeLog(input, site);
            AddSiteContactChangeLog(input, site);
        }
    }
}
