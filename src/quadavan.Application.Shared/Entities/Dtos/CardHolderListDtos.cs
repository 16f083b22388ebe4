using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    /// <summary>A card holder as the auto-suggest search lists it (WmsCardHoldersAppService.SuggestCardholders).</summary>
    public class CardHolderDataDto
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public KeyValueLongDto Department { get; set; }
    }

    /// <summary>An id and a name (the card holder's department in CardHolderDataDto).</summary>
    public class KeyValueLongDto
    {
        public long Key { get; set; }

        public string Name { get; set; }
    }

    /// <summary>The auto-suggest search text (two characters at least).</summary>
    public class SuggestCardholdersInput
    {
        public string SearchText { get; set; }
    }

    /// <summary>A card holder's id and names (WmsCardHoldersAppService.GetCardholder and GetCardholderByKeyword).</summary>
    public class KeyValueUserDto
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }

    /// <summary>Which card holder's custom field values to edit (WmsCardHoldersAppService.GetCardholderCustomFieldData).</summary>
    public class GetCardholderCustomFieldDataForEditInput
    {
        public int Pid { get; set; }

        public bool IncludeHidden { get; set; }
    }

    /// <summary>A card holder's custom fields with their values, as JSON (WmsCardHoldersAppService.GetCardholderCustomFieldData).</summary>
    public class CardHolderCustomFieldDto
    {
        public string CustomFields { get; set; }
    }

    /// <summary>
    /// A DataTables request and its answer (WmsCardHoldersAppService.GetCardholderListAsync): the
    /// card holder filters and page come in; Draw goes back with the total and the page's rows.
    /// </summary>
    public class DatatableResult : IPagedResultRequest, ISortedResultRequest
    {
        public int Draw { get; set; }

        public int SkipCount { get; set; }

        public int MaxResultCount { get; set; }

        public string Sorting { get; set; }

        /// <summary>The columns the list may be sorted by.</summary>
        public IReadOnlyCollection<string> AllowedSorting { get; } = new[]
        {
            "FirstName", "LastName", "EmployeeId", "UAGName", "CompanyName", "ExpireDate", "StartDate"
        };

        public string SelectedTrueFalse { get; set; }

        public string SearchQuery { get; set; }

        public int? SelectDepartmentId { get; set; }

        public bool? isEnabled { get; set; }

        public string Keywords { get; set; }

        public string Company { get; set; }

        public string CompanyContact { get; set; }

        public string CardExpireState { get; set; }

        public int? CardExpireRange { get; set; }

        public DateTime? CardExpireDate { get; set; }

        public int? CDataFilterDateType { get; set; }

        public DateTime? CDataFilterFromDate { get; set; }

        public DateTime? CDataFilterToDate { get; set; }

        public int SelectedMELLALIOId { get; set; }

        public int RecordsTotal { get; set; }

        public List<CardHolderForViewDto> Data { get; set; }

        public DatatableResult()
        {
        }

        public DatatableResult(int draw, int recordsTotal, List<CardHolderForViewDto> data)
        {
            Draw = draw;
            RecordsTotal = recordsTotal;
            Data = data;
        }
    }
}
