using System.Text.Json;
using quadavan.Services.Drivers;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    partial class SendUserConfig
    {
        /// <summary>Users go to the panel one per packet (SendUserPacketAsync).</summary>
        protected readonly int _configBlockSize = 1;

        /// <summary>
        /// Users can only be numbered and sent once the controller's user capacity is known; the
        /// connection learns it when the controller enrols (GetConnectionInfo().UserCapacity).
        /// </summary>
        protected Task<ErrorCode> GetControllerInfoIfNeeded(int blockSize)
        {
            IConnectionInfo info = _commsConnection.GetConnectionInfo();
            return Task.FromResult(info != null && info.UserCapacity >= blockSize ? ErrorCode.Success : ErrorCode.RequestDataFailed);
        }

        /// <summary>The users of the request body (a JSON list of UserPacket); null when the body is no such list.</summary>
        protected Task<List<UserPacket>> DeserializeConfigData()
        {
            List<UserPacket> users = null;
            if (!string.IsNullOrEmpty(_msg.ConfigData))
            {
                try
                {
                    users = JsonSerializer.Deserialize<List<UserPacket>>(_msg.ConfigData);
                }
                catch (JsonException)
                {
                }
            }
            return Task.FromResult(users);
        }

        /// <summary>
        /// The users of this controller as UserPackets: every credential of a cardholder that one of the
        /// controller's access groups (ControllerAccessGroup, MELLALIO) is mapped to, with the panel
        /// access group of that MELLALIO and the user number the controller already gave the
        /// credential. Without addAuxTags the cardholders mapped directly; with it those mapped
        /// through their linked UAG. A credential group id limits the credentials to that group.
        /// </summary>
        protected IQueryable<UserPacket> GetUserPacketsQuery(int? credentialGroupId, bool addAuxTags = false)
        {
            int controllerId = _controllerId;
            var maps = addAuxTags
                ? from map in _dbContext.MELLALIOMaps
                  join holder in _dbContext.CardHolders on map.PrimaryId equals holder.UAGId
                  where map.MapType == MELLALIOMapType.UAG && holder.UAGLinked == true
                  select new { map.MELLALIOId, HolderId = holder.Id }
                : from map in _dbContext.MELLALIOMaps
                  where map.MapType == MELLALIOMapType.Cardholder
                  select new { map.MELLALIOId, HolderId = map.PrimaryId };

            return from m in maps
                   join grp in _dbContext.ControllerAccessGroups on m.MELLALIOId equals grp.Id
                   where grp.ControllerId == controllerId
                   join holder in _dbContext.CardHolders on m.HolderId equals holder.Id
                   join cred in _dbContext.Credentials on holder.Id equals cred.CardHolderId
                   where credentialGroupId == null || cred.CredentialGroupId == credentialGroupId
                   select new UserPacket
                   {
                       Id = holder.Id,
                       UAGId = holder.UAGId,
                       UAGLinked = holder.UAGLinked,
                       PanelUserName = holder.PanelUserName,
                       FirstName = holder.FirstName,
                       LastName = holder.LastName,
                       Email = holder.Email,
                       WebPassword = holder.WebPassword,
                       Flags = cred.Flags,
                       RawData = cred.RawData,
                       StartDate = cred.StartDate,
                       EndDate = cred.EndDate,
                       Status = cred.Status,
                       CardId = cred.Id,
                       CardName = cred.Name,
                       CredentialGroupId = cred.CredentialGroupId,
                       ControllerId = controllerId,
                       PanelAccessGroups = grp.MELLALIOUniqueKey,
                       UserNo = _dbContext.UserNumbers.Where(n => n.ControllerId == controllerId && n.CredentialId == cred.Id)
                                    .Select(n => (int?)n.UserNo).FirstOrDefault(),
                       PinCode = _dbContext.UserNumbers.Where(n => n.ControllerId == controllerId && n.CredentialId == cred.Id)
                                    .Select(n => n.PinCode).FirstOrDefault(),
                   };
        }
    }
}
