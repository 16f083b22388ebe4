/*
 * Request and result shapes for history logs. The lookup and history queries inherit paging and
 * sorting from PagedAndSortedResultRequestDto, while the excel and export inputs carry only a list
 * of ActionParameter filters. HistoryLogDto and ApiHistoryLogDto hold the same event fields, but
 * only the first has the preformatted CreationTimeText and DeviceTimeText strings, and each has
 * its own view wrapper.
 */
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetAllForLookupTableInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
    }

    public class GetAllHistoryLogsForExcelInput
    {
        public IList<ActionParameter> Filters { get; set; }
    }

    public class GetAllHistoryLogsInput : PagedAndSortedResultRequestDto
    {
        public IList<ActionParameter> Filters { get; set; }

        /// <summary>
        /// A public field, unlike the properties around it. It starts false, so API output is off
        /// unless a caller sets it.
        /// </summary>
        public bool OutputToApi = false;
    }

    public class GetExportsForExcelInput
    {
        public IList<ActionParameter> Filters { get; set; }
    }

    public class GetHistoryLogForViewDto
    {
        public HistoryLogDto HistoryLog { get; set; }
    }

    public class ApiGetHistoryLogForViewDto
    {
        public ApiHistoryLogDto HistoryLog { get; set; }
    }

    public class HistoryLogDto : EntityDto
    {
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Nullable, so an entry can lack a device time, while CreationTime always holds a value.
        /// </summary>
        public DateTime? DeviceTime { get; set; }

        public int? DeviceAddress { get; set; }

        public string DeviceName { get; set; }

        public int EventCode { get; set; }

        public DeviceType DeviceType { get; set; }

        public string EventDescription { get; set; }

        public string EventText { get; set; }

        public string TypeText { get; set; }

        public string CreationTimeText { get; set; }

        public string DeviceTimeText { get; set; }
    }

    public class ApiHistoryLogDto : EntityDto
    {
        public DateTime CreationTime { get; set; }

        public DateTime? DeviceTime { get; set; }

        public int? DeviceAddress { get; set; }

        public string DeviceName { get; set; }

        public int EventCode { get; set; }

        public DeviceType DeviceType { get; set; }

        public string EventDescription { get; set; }

        public string EventText { get; set; }

        public string TypeText { get; set; }
    }
}
