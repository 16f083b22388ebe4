using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization.Users;
using quadavan.Core;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.MultiTenancy;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
#if false // repeat of FindControllerUser in WmsCardHoldersAppService.ControllerUserLookup.cs (the copy built, which reads the fields FindControllerUserInput has)
        public async Task<int> FindControllerUser(FindControllerUserInput input)
        {
            // With no raw card data the cardholder is found through the controller's user number;
            // otherwise the raw card data alone decides and ControllerId and UserNumber are
            // ignored. No match gives -1.
            int cardHolderId = (input.RawCardData.IsNullOrEmpty() ? await _userNumberRepository.GetAll()
                 .Join(_credentialRepository.GetAll(), userNumber => userNumber.CredentialId, cred => cred.Id, (userNumber, cred) => new { userNumber, cred })
                 .Where(h => h.userNumber.ControllerId == input.ControllerId && h.userNumber.UserNo == input.UserNumber)
                 .Select(h => h.cred.CardHolderId).FirstOrDefaultAsync() : await _credentialRepository.GetAll().Where(cred => cred.RawData == input.RawCardData)
                .Select(cred => cred.CardHolderId).FirstOrDefaultAsync()) ?? -1;
            // The region permission check runs only for a found cardholder, so -1 is returned
            // without any permission check.
            if (cardHolderId != -1)
            {
                var emp = await _cardHolderRepository.GetAsync(cardHolderId);
                await CheckAllowedRegionPermission(emp.RegionId);
            }
            return cardHolderId;
        }
#endif

        public async Task<PagedResultDto<CredentialForViewDto>> GetCredentials(GetCredentialInput input)
        {
            var credentialList = new List<CredentialForViewDto>();
            // A null, zero or negative CardholderId yields an empty page with a total count of 0
            // and runs no query.
            var filtered = input.CardholderId is > 0
         ? from c in _credentialRepository.GetAll()
           join t in _credGroupRepository.GetAll()
               on c.CredentialGroupId equals t.Id
           where c.CardHolderId == input.CardholderId
           select new CredentialForViewDto()
           {
               CardHolderId = c.CardHolderId,
               UserCredType = (UserCredentialType)t.Type,
               Name = c.Name,
               CredGroupName = t.Name,
               RawData = c.RawData,
               StartDate = c.StartDate,
               EndDate = c.EndDate,
               Status = c.Status,
               CredentialGroupId = c.CredentialGroupId,
               Id = c.Id
           }
         : null;

            var totalCount = 0;

            if (filtered != null)
            {
                // Counted before sorting and paging so the total covers every matching credential,
                // not just the page.
                totalCount = await filtered.CountAsync();

                // Sorting is a dynamic LINQ string over CredentialForViewDto property names, for
                // example "Name desc". It defaults to ascending credential group name.
                credentialList = await filtered
                    .OrderBy(string.IsNullOrEmpty(input.Sorting) ? $"{nameof(CredentialForViewDto.CredGroupName)} asc" : input.Sorting)
                    .PageBy(input)
                    .ToListAsync();
            }

            return new PagedResultDto<CredentialForViewDto>(totalCount, credentialList);
        }

#if false // repeat of GetAll in WmsCardHoldersAppService.cs (the copy built; this one returns a query, not the page the interface names)
        public async Task<IQueryable<CardHolderForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var cardHolderIds = new List<int>();
            // Keys are the filter property names ("RegionIds", "DepartmentIds", "CarParkIds"). A
            // filter that is null or empty adds no key.
            var cardholders = new Dictionary<string, List<int>>();

            if (input.RegionIds != null && input.RegionIds.Any())
            {
                cardHolderIds = await Repository.GetAll().Where(t => t.RegionId.HasValue && input.RegionIds.Contains(t.RegionId.Value)).Select(t => t.Id).ToListAsync();
                cardholders.Add(nameof(input.RegionIds), cardHolderIds);
            }

            if (input.DepartmentIds != null && input.DepartmentIds.Any())
            {
                cardHolderIds = await Repository.GetAll().Where(t => t.DepartmentId.HasValue && input.DepartmentIds.Contains(t.DepartmentId.Value)).Select(t => t.Id).ToListAsync();
                cardholders.Add(nameof(input.DepartmentIds), cardHolderIds);
            }

            if (input.CarParkIds != null && input.CarParkIds.Any())
            {
                // Standard cards count for a car park only when bound to a controller.
                var carParkCredentials = await _credentialRepository.GetAll().Where(cre =>
                                cre.ControllerId.HasValue && cre.CarParkId.HasValue
                                && input.CarParkIds.Contains(cre.CarParkId.Value))
                                .Join(_credGroupRepository.GetAll(), cre => cre.CredentialGroupId, grp => grp.Id, (cre, grp) => new { al = cre, grp })
                                .Where(ct => (UserCredentialType)ct.grp.Type == UserCredentialType.StandardCard)
                                .Select(t => t.al.CardHolderId)
                                .ToListAsync();

                // FES cards count for a car park only when both a floor and an elevator are set.
                var carParkFESCredentials = await _credentialRepository.GetAll().Where(fec => fec.FloorId.HasValue && fec.ElevatorId.HasValue && fec.CarParkId.HasValue
                            && input.CarParkIds.Contains(fec.CarParkId.Value))
                            .Join(_credGroupRepository.GetAll(), fec => fec.CredentialGroupId, grp => grp.Id, (cre, grp) => new { fec = cre, grp })
                            .Where(ct => (UserCredentialType)ct.grp.Type == UserCredentialType.FESCard)
                            .Select(t => t.fec.CardHolderId)
                             .ToListAsync();

                // Credentials without a cardholder are dropped. A cardholder with several matching
                // credentials appears once per credential.
                cardHolderIds = carParkCredentials.Concat(carParkFESCredentials).Where(id => id.HasValue).Select(id => id.Value).ToList();
                cardholders.Add(nameof(input.CarParkIds), cardHolderIds);
            }

            return _cardholdersManager.GetAllForView(input, cardholders);
        }
#endif


        public async Task<IQueryable<DeviceDto>> GetAllLoggers(ListCommonInput input)
        {
            List<int> regionIds = new List<int>();
            List<int> controllerIds = new List<int>();
            // RegionIds and ControllerIds must not be null here. The id lists stay empty unless
            // one of them has entries.
            if (input.RegionIds.Any() || input.ControllerIds.Any())
                await SetListCommonInput(input, regionIds, controllerIds);

            // Devices are limited to controllers in tenants the current user is a member of.
            var usersTenants = await UserManager.Users.Where(t => t.Id == AbpSession.UserId).Select(t => t.TenantId).ToListAsync();

            // One row per logger reader, so a controller with two logger readers appears twice.
            var query = _deviceRepository.GetAll().Where(cont => usersTenants.Contains(cont.TenantId))
                .Join(_deviceRepository.GetAll(), ctl => (int?)ctl.Id, rdr => rdr.ParentId, (ctl, rdr) => new { ctl, rdr }).Where(t => t.rdr.Mode == (short)ReaderMode.Logger).Select(t => t.ctl);

            if (input.MaxDeviceInputFilter != null)
            {
                // Each filter part applies only when set: Id above 0, Name non-empty. Both Max and
                // Min filters are exact matches and are combined with AND.
                query = query.WhereIf(input.MaxDeviceInputFilter.Id > 0, t => t.Id == input.MaxDeviceInputFilter.Id)
                .WhereIf(!string.IsNullOrEmpty(input.MaxDeviceInputFilter.Name), t => t.Name == input.MaxDeviceInputFilter.Name);

            }

            if (input.MinDeviceInputFilter != null)
            {
                query = query.WhereIf(input.MinDeviceInputFilter.Id > 0, t => t.Id == input.MinDeviceInputFilter.Id)
                .WhereIf(!string.IsNullOrEmpty(input.MinDeviceInputFilter.Name), t => t.Name == input.MinDeviceInputFilter.Name);

            }

            // PBAC narrowing applies only when exactly one of RegionIds and ControllerIds has
            // entries. When both or neither have entries, the tenant scope alone decides.
            if (IsPBACEnabled)
            {
                if (input.RegionIds.Any() && !input.ControllerIds.Any())
                    query = query.Where(t => regionIds.Contains(t.RegionId.Value));

                if (!input.RegionIds.Any() && input.ControllerIds.Any())
                    query = query.Where(t => controllerIds.Contains(t.Id));
            }

            return query.Select(t => new DeviceDto
            {
                Id = t.Id,
                Name = t.Name,
                Address = t.Address
            });
        }

        public async Task<IQueryable<DeviceDto>> GetAllReaders(ListCommonInput input)
        {
            var regionIds = new List<int>();
            var controllerIds = new List<int>();
            // RegionIds and ControllerIds must not be null here. The id lists stay empty unless
            // one of them has entries.
            if (input.RegionIds.Any() || input.ControllerIds.Any())
                await SetListCommonInput(input, regionIds, controllerIds);

            var usersTenants = await UserManager.Users
                .Where(t => t.Id == AbpSession.UserId).Select(t => t.TenantId).ToListAsync();

            // Same as the logger query but with card-reader mode readers. A controller appears
            // once per matching reader.
            var query = _deviceRepository.GetAll().Where(cont => usersTenants.Contains(cont.TenantId))
                .Join(_deviceRepository.GetAll(), ctl => (int?)ctl.Id, rdr => rdr.ParentId, (ctl, rdr) => new { ctl, rdr }).Where(t => t.rdr.Mode == (short)ReaderMode.CardReader).Select(t => t.ctl);


            if (input.MaxDeviceInputFilter != null)
            {
                query = query.WhereIf(input.MaxDeviceInputFilter.Id > 0, t => t.Id == input.MaxDeviceInputFilter.Id)
                .WhereIf(!string.IsNullOrEmpty(input.MaxDeviceInputFilter.Name), t => t.Name == input.MaxDeviceInputFilter.Name);

            }

            if (input.MinDeviceInputFilter != null)
            {
                query = query.WhereIf(input.MinDeviceInputFilter.Id > 0, t => t.Id == input.MinDeviceInputFilter.Id)
                .WhereIf(!string.IsNullOrEmpty(input.MinDeviceInputFilter.Name), t => t.Name == input.MinDeviceInputFilter.Name);

            }

            // PBAC narrowing applies only when exactly one of RegionIds and ControllerIds has
            // entries.
            if (IsPBACEnabled)
            {
                if (input.RegionIds.Any() && !input.ControllerIds.Any())
                    query = query.Where(t => regionIds.Contains(t.RegionId.Value));

                if (!input.RegionIds.Any() && input.ControllerIds.Any())
                    query = query.Where(t => controllerIds.Contains(t.Id));
            }

            return query.Select(t => new DeviceDto
            {
                Id = t.Id,
                Name = t.Name,
                Address = t.Address,
            });
        }

        #region Private methods
        private async Task<string> Theredoesnotexistanyexistingcardholderonanycontroller(int cardholderId)
        {

            // A separate context, disposed when the method returns.
            using var db = quadavan.Services.quadavanServiceDbContext.CreateDbContext();
            var userNumberRaw = string.Join(",", await db.UserNumbers.Where(t => db.Credentials.Any(c => c.Id == t.CredentialId && c.CardHolderId == cardholderId)).Select(t => t.UserNo).ToListAsync());

            var usernumberdata = await db.CardHolders.Where(ch => ch.Id == cardholderId).Select(c => new { c.Id, c.RegionId, UserNumberRaw = userNumberRaw, Barcode = c.Credentials.Select(x => x.RawData).FirstOrDefault(), IsCredential = c.Credentials.Any() }).FirstOrDefaultAsync();

            var connectionStrings = await db.Users.Where(t => t.Id == AbpSession.UserId).Join(db.Tenants, t => t.TenantId, tt => (int?)tt.Id, (t, tt) => tt.ConnectionString).ToListAsync();


            if (usernumberdata != null)
            {
                var count = 0;
                foreach (var cs in connectionStrings)
                {
                    CardHolder? row = null;
                    var json = string.Empty;
                    var parameters = new JsonElement[]
                    {
                        JsonDocument.Parse(JsonSerializer.Serialize(usernumberdata.Id)).RootElement,
                        JsonDocument.Parse(JsonSerializer.Serialize(usernumberdata.UserNumberRaw)).RootElement,
                        JsonDocument.Parse(JsonSerializer.Serialize(usernumberdata.Barcode)).RootElement,
                        JsonDocument.Parse(JsonSerializer.Serialize(usernumberdata.IsCredential)).RootElement,
                        JsonDocument.Parse(JsonSerializer.Serialize(usernumberdata.RegionId)).RootElement
                    };
                    // Runs once per database name of each tenant the current user belongs to. The
                    // procedure gets five JSON arguments in a fixed order (Id, UserNumberRaw,
                    // Barcode, IsCredential, RegionId), so any reordering must match the
                    // procedure's parameter list.
                    var results = await _dbQueryManager.CallStoredProcedureAsync(cs, "CheckAccessSpaceForCardHolder", parameters);

                    if (results.Any())
                    {
                        // Picks the first result that is not null, not an empty JSON array and not
                        // the JSON literal null.
                        json = results.FirstOrDefault(t => t != null && t != "[]" && t != "null");
                        if (json == null)
                            continue;
                        var doc = JsonDocument.Parse(json ?? "");
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var element in doc.RootElement.EnumerateArray())
                            {
                                if (!string.IsNullOrEmpty(element.GetString()))
                                {
                                    row = JsonSerializer.Deserialize<CardHolder>(element.GetString()!);
                                    break;
                                }
                            }

                        }
                        else
                        {
                            // Only an object result adds to the count; an array result sets the
                            // row without counting it.
                            row = JsonSerializer.Deserialize<CardHolder>(json!);
                            count = row != null ? count + 1 : count;
                        }

                    }
                }
                // The count is returned as text; an empty string instead means the cardholder id
                // was not found.
                return count.ToString();

            }
            else
            {
                return "";
            }
        }
        #endregion
    }
}
