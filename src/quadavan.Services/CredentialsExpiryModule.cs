using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The EventCode under which an IP device reports its activation; no event of the source carries it,
    /// so it takes a code that no EventCode member uses.
    /// </summary>
    internal static class umsEventType
    {
        public const EventCode UMS_EVENT_IP_DEVICE_ACTIVATED = (EventCode)(-1);
    }

    /// <summary>
    /// The part of CredentialsExpiryModule that the source lacks.
    /// </summary>
    internal partial class CredentialsExpiryModule
    {
        /// <summary>
        /// The counterpart of RemoveCredentialFromPanels: a credential that comes into force is sent to the panels
        /// with its cardholder's users, with one audit entry per panel that holds the cardholder.
        /// </summary>
        private async Task AddCredentialToPanels(WmsCredential credential, quadavanDbContext db, string reason)
        {
            if (credential.CardHolderId == null)
                return;

            await CardHolderServiceClient.SendUserConfigRequestAsync(credential.CardHolderId.Value);

            var panelNames = await db.UserNumbers
                .Join(db.Credentials, num => num.CredentialId, cred => cred.Id, (num, cred) => new { num, cred })
                .Join(db.Devices, joined => joined.num.ControllerId, dev => dev.Id, (joined, dev) => new { joined.num, joined.cred, dev })
                .Where(x => x.cred.CardHolderId == credential.CardHolderId && x.num.UserNo > 0)
                .Select(x => x.dev.Name)
                .Distinct()
                .ToListAsync();

            foreach (var panelName in panelNames)
            {
                await EventServiceClient.RaiseSingleEntryAuditLogEventAsync(new UmsAuditInfo
                {
                    DeviceName = credential.Name,
                    EventUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, credential.Id),
                    DeviceType = DeviceType.Credential,
                    DbActionType = DbActionType.Update,
                    OtherInfo = $": credentials {credential.Name} sent to panel:{panelName}{reason}",
                    ChangeLogs = new List<ChangeLog>()
                });
            }
        }
    }
}
