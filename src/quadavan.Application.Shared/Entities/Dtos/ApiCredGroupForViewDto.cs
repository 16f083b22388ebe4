/*
 * A credential group as returned to API callers, with the controller credential type beside a
 * TypeText string and a Selected flag.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ApiCredGroupForViewDto : EntityDto
    {
        public string Name { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// SiteCode is a nullable unsigned 64-bit value.
        /// </summary>
        public ulong? SiteCode { get; set; }

        public int CardOffset { get; set; }

        public ControllerCredentialType Type { get; set; }

        public int Technology { get; set; }

        public string TypeText { get; set; }
        
        public bool Selected { get; set; }
    }
}
