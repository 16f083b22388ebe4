using Abp.Application.Services.Dto;
using Abp.Domain.Entities;
using Abp.Localization;
using Abp.Localization.Sources;
using MiniExcelLibs;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using quadavan.Application.Shared;
using quadavan.Authorization.Users;
using quadavan.Configuration;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;


namespace quadavan.Services
{
    public partial class ReportService
    {
        // The members this piece repeats (fields, constructor, the queue handler of the older
        // UmsServiceBase version and the report queries) stand once, in ReportService.cs.
        private void PostProcessCredentialData(CredentialForViewDto item)
        {
            // If decryption gives text that is not a number, TryParse fails and the card number
            // becomes 0 rather than throwing.
            _ = ulong.TryParse(CryptoPrivate.DecryptCypherText(item.ExtraInfo), out var ExtraCode);
            item.CardNo = (ulong)ExtraCode;
            // ExtraInfo is overwritten with "Last, First" only after the encrypted value has been
            // read above, so these two lines must stay in this order.
            item.ExtraInfo = item.CardHolderLastName + ", " + item.CardHolderFirstName;
            // The technology value is used as an enum name, and that name is the localization key.
            item.TechnologyText = _localizationSource.GetString($"{(CardTechnology)item.Technology}");
        }
        public async Task<List<RegionOccupancyReportDto>> GetRegionOccupancyRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Query the RegionOccupancy
            var queryData = await db.RegionOccupancy
                .OrderBy(h => h.Name)
                .ThenBy(h => h.LastUpdated)
                .Select(h => ObjectMapper.Map<RegionOccupancyDto>(h))
                .Take(GetOutputLimit(parameters))
                .ToListAsync();

            var result = TransformData(queryData, db);
            TransformEmptyReportData(result);

            return result;
        }

        private void TransformEmptyReportData(List<RegionOccupancyReportDto> data)
        {
            // Check if data is empty
            if (data.Count() == 0)
            {
                data.Add(new RegionOccupancyReportDto() { Name = _localizationSource.GetString("NoResultFound"), CardholderActivities = new List<CardholderActivityDetails>() });
            }
        }
    }

}
