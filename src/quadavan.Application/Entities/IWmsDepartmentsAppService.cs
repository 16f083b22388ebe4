/*
 * Declares the application service for departments. It offers paged listing, selection, bulk
 * delete, view and edit loads, save and delete, and list initialisation. It also handles the
 * custom fields and the photo ID card design of a department.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial interface IWmsDepartmentsAppService
    {
        Task<PagedResultDto<DepartmentForViewDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        Task DeleteSelectedItems();

        Task<DepartmentForViewDto> GetDepartmentForView(int id);

        Task<DepartmentEditDto> GetDepartmentForEdit(EntityDto input);

        /// <summary>
        /// Takes the same DepartmentEditDto that GetDepartmentForEdit returns.
        /// </summary>
        Task<int> CreateOrEdit(DepartmentEditDto input);

        Task Delete(EntityDto input);

        Task InitialiseList(InitListDto initListDto);

        /// <summary>
        /// The custom field listing and its select-all share the GetAllWmsCommonsInput filter used
        /// for departments.
        /// </summary>
        Task<PagedResultDto<CustomFieldDto>> GetAllCustomFields(GetAllWmsCommonsInput input);

        Task<int> SelectAllCustomFields(GetAllWmsCommonsInput input);

        /// <summary>
        /// The design is saved from a PhotoIdDesignDto and loaded back by department id in the same
        /// DTO type.
        /// </summary>
        Task CreateOrEditPhotoIdDesign(PhotoIdDesignDto input);

        Task<PhotoIdDesignDto> GetPhotoIdDesignForEdit(int departmentId);
    }
}
