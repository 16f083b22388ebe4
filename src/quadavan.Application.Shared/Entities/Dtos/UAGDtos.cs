using Abp.Application.Services.Dto;
using System.Collections.Generic;
using quadavan.Entities;

namespace quadavan.Entities.Dtos
{
    public class AssignedPAGDto : EntityDto
    {
        public string Name { get; set; }
    }

#if QUADAVAN_REPEAT // repeat of CreateOrEditUAGDto in CreateOrEditUAGDto.cs
    /// <summary>
    /// On save, assigned CAGs are sent by id only.
    /// </summary>
    public class CreateOrEditUAGDto : UAGEditDto
    {
        public IList<EntityDto> AssignedCAGs { get; set; }
        public int CopyEntityId { get; set; }
    }
#endif

    /// <summary>
    /// On edit, assigned CAGs are shown as full view rows.
    /// </summary>
    public class UAGForEditDto : UAGEditDto
    {
        public IList<MELLALIOForViewDto> AssignedCAGs { get; set; }
        public bool Selected { get; set; }
    }

    public class UAGForViewDto : EntityDto, IUAGDto
    {
        public string Name { get; set; }

        public string Description { get; set; }
        public IList<MELLALIOForViewDto> AssignedCAGs { get; set; }
        public bool Selected { get; set; }

        public int? RegionId { get; set; }

        public UAGEditDto UAG { get; set; }
        public string RegionName { get; set; }
        public string MellalioInfo { get; set; }
    }

    /// <summary>
    /// Flat row that joins a UAG name with a controller name and an assigned MELLALIO name.
    /// </summary>
    public class UAGSummary
    {
        public string UagName { get; set; }
        public string ControllerName { get; set; }
        public string AssignedMellalioName { get; set; }
        // Read by the services' UAG summary report (ReportService.GetUagRecords).
        public string CardholderName { get; set; }
    }

    // API DTOs
    public class ApiUAGForViewDto : EntityDto
    {
        public string Name { get; set; }

        public string Description { get; set; }
        public IList<ApiMELLALIOForViewDto> AssignedCAGs { get; set; }
        public bool Selected { get; set; }
    }
}
