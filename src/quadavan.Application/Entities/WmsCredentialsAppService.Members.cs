using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Core.Shared.Enums;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCredentialsAppService
    {
        /// <summary>
        /// The credential list: credentials of card holders in the operator's regions (and those of no
        /// card holder), limited to one card holder or one credential group when given, to unassigned
        /// ones (Assignment NotAssigned) and to the selected ones (OnlySelected), and to those whose
        /// name, card holder name or group name holds the filter; each marked selected by the user's
        /// list selection (in select-all mode the ids held are the ones taken out). ExtraInfo carries
        /// the encrypted card number, which the page result decrypts.
        /// </summary>
        private async Task<IQueryable<CredentialForViewDto>> GetAllQuery(int? cardholderIdFilter, int? credentialGroupIdFilter,
            GetWmsCredentialsInput input)
        {
            var regionIds = await GetRegionIdsFilterAsync();
            var selected = await _listAppService.GetSelectedList();
            var allSelected = selected.Contains(0);

            return _credentialRepository.GetAll()
                .WhereIf(regionIds != null, x => x.CardHolderId == null || x.CardHolder.RegionId == null
                    || regionIds.Contains(x.CardHolder.RegionId.Value))
                .WhereIf(cardholderIdFilter != null, x => x.CardHolderId == cardholderIdFilter)
                .WhereIf(credentialGroupIdFilter != null, x => x.CredentialGroupId == credentialGroupIdFilter)
                .WhereIf(input.Assignment == CredentialAssignment.NotAssigned, x => x.CardHolderId == null)
                .WhereIf(input.OnlySelected, x => allSelected != selected.Contains(x.Id))
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter)
                    || x.CardHolder.FirstName.Contains(input.Filter) || x.CardHolder.LastName.Contains(input.Filter)
                    || x.CredentialGroup.Name.Contains(input.Filter))
                .Select(x => new CredentialForViewDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    CardHolderId = x.CardHolderId,
                    CardHolderFirstName = x.CardHolder.FirstName,
                    CardHolderLastName = x.CardHolder.LastName,
                    UAGLinked = x.CardHolder.UAGLinked == true,
                    SiteCode = x.SiteCode,
                    Technology = x.CredentialGroup.Technology,
                    TechnologyText = x.CredentialGroup.Technology.ToString(),
                    CredentialType = x.CredentialGroup.Type,
                    CredGroupName = x.CredentialGroup.Name,
                    CredentialGroupId = x.CredentialGroupId,
                    RawData = x.RawData,
                    Status = x.Status,
                    StatusText = x.Status.ToString(),
                    StartDate = x.StartDate,
                    EndDate = x.EndDate,
                    ExtraInfo = x.CardNumber,
                    LastModified = x.LastModificationTime ?? x.CreationTime,
                    Selected = allSelected != selected.Contains(x.Id)
                });
        }

        /// <summary>
        /// Asks the panel service to send the credential to the controllers it belongs on (SYNC_DATA of
        /// the credential uid).
        /// </summary>
        private Task<string> ConfigCredentialsOnPanels(int credentialId)
        {
            return PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, credentialId),
                ConfigCommand = ConfigCommand.SYNC_DATA
            });
        }

        /// <summary>
        /// The users a controller (DeviceId) holds: the credentials given a user number on it, with that
        /// number, filtered by credential name and sorted by user number unless asked otherwise.
        /// </summary>
        public async Task<PagedResultDto<ControllerUsersDto>> GetControllerUsers(GetControllerLinkInput input)
        {
            var query = from userNumber in _userNumberRepository.GetAll()
                        join cred in _credentialRepository.GetAll() on userNumber.CredentialId equals cred.Id
                        where userNumber.ControllerId == input.DeviceId
                        select new ControllerUsersDto
                        {
                            Id = cred.Id,
                            Name = cred.Name,
                            UserNo = userNumber.UserNo
                        };
            query = query.WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter));

            var totalCount = await query.CountAsync();
            var users = await query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "UserNo asc" : input.Sorting)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<ControllerUsersDto>(totalCount, users);
        }
    }
}
