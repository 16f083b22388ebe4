using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// A cardholder (UmsUser uid, device number = cardholder id) sent to the controllers, which no piece
    /// of ControllerServiceHandler has: SYNC_DATA sends each of the cardholder's credentials the way a
    /// credential is sent (HandleCredentialConfig); any other command deletes the cardholder's user
    /// numbers on their controllers and then removes those rows.
    /// </summary>
    public partial class ControllerServiceHandler
    {
        private async Task HandleUmsUserConfig(SendConfigMsg msg)
        {
            var cardholderId = UidHelper.GetDeviceNumber(msg.DeviceUid);
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                if (msg.ConfigCommand == ConfigCommand.SYNC_DATA)
                {
                    var credentialIds = await db.Credentials
                        .Where(cred => cred.CardHolderId == cardholderId && cred.IsDeleted == false)
                        .Select(cred => cred.Id).ToListAsync();
                    foreach (var credentialId in credentialIds)
                    {
                        await HandleCredentialConfig(new SendConfigMsg()
                        {
                            ConfigCommand = msg.ConfigCommand,
                            Options = msg.Options,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, credentialId),
                        });
                    }
                }
                else
                {
                    var updateNumbers = await (from cred in db.Credentials
                        join userNumber in db.UserNumbers on cred.Id equals userNumber.CredentialId
                        where cred.CardHolderId == cardholderId
                        select userNumber).ToListAsync();
                    foreach (var userNum in updateNumbers)
                    {
                        await ProcessControllerConfigAsync(userNum.ControllerId, new SendConfigMsg()
                        {
                            ConfigCommand = msg.ConfigCommand,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.User, userNum.ControllerId, userNum.UserNo),
                        });
                    }

                    db.RemoveRange(updateNumbers);
                    await db.SaveChangesAsync();
                }
            }
        }
    }
}
