/*
 * Supports moving between card holders and reading custom field values for reports. GetNext and
 * GetPrevious each load the filtered card holder query as id and last-name pairs, sorted in
 * opposite directions, and return a neighbouring id. GetReportCustomFields finds one custom
 * field's report mapping for a card holder and formats its stored data as one or two strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore.Update;
using quadavan.Security;
using Newtonsoft.Json;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {

        public async Task<int> GetNext(GetAllWmsCommonsInput filters, int currentId)
        {

            // Sorting by last name and then id gives a fixed order even when last names repeat,
            // and the whole filtered set is loaded so the neighbour can be found in memory.
            var list = await (await GetAllQuery(filters)).OrderBy("lastname, id asc").Select(x => new fk<int, string>(x.Id, x.LastName)).ToListAsync();
            var current = list.FirstOrDefault(l => l.Id == currentId);
            // An id outside the filtered set is returned unchanged, so the caller stays on the
            // current record.
            if (current == null) return currentId;
            // Picks the first entry in this order that CompareForwards accepts against the current
            // entry; if none does, the current id comes back.
            var candidate = list.FirstOrDefault(l => CompareForwards(l, current));
            return (candidate == null) ? currentId : candidate.Id;

        }
        public async Task<int> GetPrevious(GetAllWmsCommonsInput filters, int currentId)
        {
            // Uses the reverse of GetNext's order, so the first accepted entry is the record just
            // before the current one.
            var list = await (await GetAllQuery(filters)).OrderBy("lastname desc, id desc").Select(x => new fk<int, string>(x.Id, x.LastName)).ToListAsync();
            var current = list.FirstOrDefault(l => l.Id == currentId);
            if (current == null) return currentId;
            var candidate = list.FirstOrDefault(l => CompareBackWards(l, current));
            return (candidate == null) ? currentId : candidate.Id;

        }
        public async Task<CustomFieldData> GetReportCustomFields(int customFieldId, int cardHolderId)
        {
            var qresult = new CustomFieldData();

            // The join only matches maps whose ItemId is this field's id and whose MapType is
            // Report, limited to maps for this card holder.
            var result = await (from cust in _customFieldRepository.GetAll()
                                join map in _customMapRepository.GetAll()
                                on new { Id = cust.Id, MapType = ServiceCore.Shared.MappingType.Report } equals new { Id = map.ItemId, map.MapType }
                                where (cust.Id == customFieldId && map.PrimaryId == cardHolderId)
                                select new fo<CustomDataType, CustomMap>(cust.CustomType, map)).FirstOrDefaultAsync();

            // With no match, the result is an empty CustomFieldData.
            if (result != null)
            {
                switch (result.CustomType)
                {
                    case CustomDataType.Text:
                        qresult.Property1 = result.Data.Text;
                        break;
                    case CustomDataType.Number:
                        qresult.Property1 = $"{result.Data.Number}";
                        break;
                    case CustomDataType.Date:
                        // Dates use the day/month/year pattern with en-AU culture.
                        qresult.Property1 = result.Data.DateTime1.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));
                        break;
                    case CustomDataType.DateRange:
                        // A range is written as both dates joined by " - ".
                        qresult.Property1 = $"{result.Data.DateTime1.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"))} - {result.Data.DateTime2.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"))}";
                        break;
                    case CustomDataType.List:
                        qresult.Property1 = result.Data.Text;
                        // List values put their text in Property1 and their first date in
                        // Property2.
                        qresult.Property2 = result.Data.DateTime1.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));
                        break;
                }
            }
            return qresult;


        }

        
    }
}
