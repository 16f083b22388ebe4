/*
 * View rows for credential groups: an integer Id, the site code as UInt64?, display text for the
 * type and a Selected flag.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CredGroupForViewDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public UInt64? SiteCode { get; set; }
        public int CardOffset { get; set; }
        public ControllerCredentialType Type { get; set; }
        public int Technology { get; set; }
        public string TypeText { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>
    /// Declares the same members as CredGroupForViewDto, so a change to one needs the same change
    /// here to keep both outputs alike.
    /// </summary>
    public class ApiCredGroupForViewDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public UInt64? SiteCode { get; set; }
        public int CardOffset { get; set; }
        public ControllerCredentialType Type { get; set; }
        public int Technology { get; set; }
        public string TypeText { get; set; }
        public bool Selected { get; set; }
    }
}
