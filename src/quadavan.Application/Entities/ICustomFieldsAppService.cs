/*
 * Declares the application service for custom fields, pairing paged listing and selection with
 * single-item edit and delete. SelectAll and DeleteSelectedItems share the filter type used by
 * GetAll. DeleteSelectedItems takes no arguments, so the items it removes are not passed in the
 * call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial interface ICustomFieldsAppService : IApplicationService
    {
        Task<PagedResultDto<CustomFieldDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        Task DeleteSelectedItems();

        Task<CustomFieldDto> GetCustomFieldForEdit(EntityDto input);

        Task<int> CreateOrEdit(CreateOrEditCustomFieldDto input);

        Task Delete(EntityDto input);

        /// <summary>
        /// The only synchronous member: it maps each pair of a custom field entity and a flag to a
        /// CustomFieldDto.
        /// </summary>
        List<CustomFieldDto> ConvertToCustomFieldDto(List<System.Tuple<Entities.CustomField, bool>> assigned);

        Task InitialiseList(InitListDto initListDto);
    }
}
