using Abp.Application.Services.Dto;

namespace quadavan.Authorization.Accounts.Dto
{
    /// <summary>
    /// The tenant of the current session (TenantToCurrentTenantInfoDtoMapper / CurrentTenantInfoDtoToTenantMapper).
    /// </summary>
    public class CurrentTenantInfoDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }
    }
}
