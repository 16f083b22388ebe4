/*
 * Declares the edition management contract: list, fetch for edit, create, update and delete
 * editions. It also moves tenants between editions, builds combobox items and counts tenants per
 * edition. Create and update use separate DTO types, while delete takes a plain EntityDto.
 */
using System.Collections.Generic;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Editions.Dto;
using System.Threading.Tasks;

namespace quadavan.Editions
{
    public interface IEditionAppService : IApplicationService
    {
        Task<ListResultDto<EditionListDto>> GetEditions();

        /// <summary>
        /// NullableIdDto allows the id to be null, so the input need not name an existing edition.
        /// </summary>
        Task<GetEditionEditOutput> GetEditionForEdit(NullableIdDto input);

        Task CreateEdition(CreateEditionDto input);

        Task UpdateEdition(UpdateEditionDto input);

        Task DeleteEdition(EntityDto input);

        /// <summary>
        /// Moves Tenants to another Edition.
        /// </summary>
        Task MoveTenantsToAnotherEdition(MoveTenantsToAnotherEditionDto input);

        /// <summary>
        /// All three filters are optional; a call with no arguments passes null, false and false.
        /// </summary>
        Task<List<SubscribableEditionComboboxItemDto>> GetEditionComboboxItems(
            int? selectedEditionId = null,
            bool addAllItem = false,
            bool onlyFree = false);

        Task<int> GetTenantCount(int editionId);
    }
}
