using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial interface IWmsDepartmentsAppService
    {
        Task AssignCustomFields(int departmentId, List<int> customFieldIds);

        Task UnassignCustomFields(int departmentId, List<int> customFieldIds);
    }

    public partial class WmsDepartmentsAppService
    {
        /// <summary>
        /// Links custom fields to a department (the CardHolderDepartment rows the department list and copy read:
        /// PrimaryId the department, ItemId the custom field); a field already linked is left as it is.
        /// </summary>
        public async Task AssignCustomFields(int departmentId, List<int> customFieldIds)
        {
            await CheckDepartmentExists(departmentId);
            var assigned = await _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == departmentId)
                .Select(x => x.ItemId)
                .ToListAsync();

            foreach (var customFieldId in (customFieldIds ?? new List<int>()).Distinct().Except(assigned))
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    TenantId = AbpSession.TenantId,
                    MapType = MappingType.CardHolderDepartment,
                    PrimaryId = departmentId,
                    ItemId = customFieldId
                });
            }
        }

        /// <summary>Removes the links of the given custom fields from a department.</summary>
        public async Task UnassignCustomFields(int departmentId, List<int> customFieldIds)
        {
            await CheckDepartmentExists(departmentId);
            var ids = customFieldIds ?? new List<int>();
            await _customMapRepository.DeleteAsync(x =>
                x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == departmentId && ids.Contains(x.ItemId));
        }

        private async Task CheckDepartmentExists(int departmentId)
        {
            if (await _departmentRepository.FirstOrDefaultAsync(departmentId) == null)
            {
                throw new UserFriendlyException((int)ResponseCodes.NotFound, L("RecordNotExists"));
            }
        }

        /// <summary>
        /// Whether the user's delete selection holds a read-only (system default) department: in select-all mode
        /// any read-only department not taken out of the selection, otherwise any selected read-only one.
        /// </summary>
        private bool GetDeleteQueryReadOnlyTemplate(bool allSelected, int userId, IRepository<CustomMap> customMapRepository,
            IRepository<Department> departmentRepository)
        {
            var ids = customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId != 0)
                .Select(x => x.ItemId)
                .ToList();
            return departmentRepository.GetAll()
                .Any(d => d.ReadOnly == true && (allSelected ? !ids.Contains(d.Id) : ids.Contains(d.Id)));
        }
    }
}
