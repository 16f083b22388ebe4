using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Authorization.Users;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
#if false // repeat of FindControllerUser in WmsCardHoldersAppService.ControllerUserLookup.cs (the copy built, which reads the fields FindControllerUserInput has)
        public async Task<int> FindControllerUser(FindControllerUserInput input)
        {
            try
            {
                int? controllerId = await GetControllerId(input.UniquePersonalIdentifier);
                if (controllerId == null)
                    throw new UserFriendlyException("Controller not found.");

                // A controller may have only one dedicated cardholder, so an existing one rejects
                // the request.
                CardHolder cardHolder = await _lookup_cardHolderRepository.FirstOrDefaultAsync(item => item.ControllerId == controllerId);
                if (cardHolder != null)
                    throw new UserFriendlyException("Controller '{0}' already has a dedicated Cardholder.", cardHolder.FirstName + " " + cardHolder.LastName);

                await SetCardholderName((int)controllerId, input.FirstName, input.LastName);

                return (int)controllerId;
            }
            catch (UserFriendlyException e)
            {
                // Rethrows user-facing errors so their message reaches the caller instead of the
                // generic one below.
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure is logged and surfaced only as a generic message.
                Logger.Error(e.Message);
                throw new UserFriendlyException("Oops! Something unknown is happened.");
            }
        }
#endif

        public async Task<FileDto> GetCardHoldersToCsv(ExportCardHoldersToCsvInput input)
        {
            var userId = (int)GetCurrentUser().Id;

            var filteredCardHolders = await GetAllQuery(new GetAllWmsCommonsInput { Filter = input.Filter });

            // Ties on last name are ordered by id, so the row order is repeatable.
            var query = (from o in filteredCardHolders select o).OrderBy("lastname, id asc");

            var cardHolders = await query.ToListAsync();
            var cardholderIds = cardHolders.Select(x => x.Id).ToList();

            // Pre-fetch UAG names for CSV export
            var uagNames = new Dictionary<int, string>();
            if (input.IncludeUag)
            {
                // Holders without a UAG are skipped, and distinct ids keep the lookup list short.
                var uagIds = cardHolders.Where(x => x.UAGId.HasValue).Select(x => x.UAGId.Value).Distinct().ToList();
                var uags = _uagRepository.GetAll().Where(u => uagIds.Contains(u.Id));
                uagNames = await uags.ToDictionaryAsync(u => u.Id, u => u.Name);
            }

            // Pre-fetch CustomMap/CustomField data for CSV export
            var customFieldsByCardholder = new Dictionary<int, string>();
            if (input.IncludeCustomFields)
            {
                var customMapQuery = from m in _customMapRepository.GetAll()
                    join cf in _customFieldRepository.GetAll() on m.ItemId equals cf.Id
                    where m.MapType == 0 && cardholderIds.Contains(m.PrimaryId)
                    select new
                    {
                        m.PrimaryId,
                        cf.CustomType,
                        m.Text,
                        m.Number,
                        m.DateTime1,
                        m.DateTime2
                    };

                var customMaps = await customMapQuery.ToListAsync();

                // Every exported cardholder gets an entry, which is an empty string when it has no
                // custom values.
                foreach (var id in cardholderIds)
                {
                    var fields = customMaps.Where(x => x.PrimaryId == id);
                    // Values that format to null or empty are dropped so the joined text has no
                    // empty slots, e.g. "A;B" rather than "A;;B".
                    var formatted = fields.Select(x => FormatCustomFieldValue(x.CustomType, x.Text, x.Number, x.DateTime1, x.DateTime2))
                        .Where(v => !string.IsNullOrEmpty(v));
                    customFieldsByCardholder[id] = string.Join(";", formatted);
                }
            }

            var cardholderRows = cardHolders.Select(item => new CardHolderCsvRowDto
            {
                FirstName = item.FirstName,
                LastName = item.LastName,
                Email = item.Email,
                EmployeeId = item.EmployeeId,
                DepartmentName = item.DepartmentName,
                UagName = item.UAGId.HasValue && uagNames.TryGetValue(item.UAGId.Value, out var uagName) ? uagName : null,
                CustomFields = customFieldsByCardholder.TryGetValue(item.Id, out var customFields) ? customFields : null
            }).ToList();

            // The event is raised only after the file is built, so a failed export records no
            // event.
            var fileDto = await _cardHoldersCsvExporter.ExportToFile(cardholderRows, input);

            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(userId);
            // The event goes to one region chosen from the operator's regions.
            var regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
            await EventServiceClient.RaiseOperatorEventAsync(ServiceCore.Shared.EventCode.CardHoldersCvsReport, userId, $"{L($"{ReportType.Cardholders}")} CardHolders.csv", regionId);
            return fileDto;
        }
    }
}
