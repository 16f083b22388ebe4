using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService
    {
        /// <summary>
        /// The credential groups whose name holds the filter, each marked selected by the user's list selection (in
        /// select-all mode the ids held are the ones taken out). Credential groups carry no region, so the operator's
        /// region ids leave every group in.
        /// </summary>
        private async Task<IQueryable<CredGroupForViewDto>> GetCredentialGroupsView(ListCommonInput input, List<int> regionIds)
        {
            var selected = await _listAppService.GetSelectedList();
            var allSelected = selected.Contains(0);

            return _credentialGroupRepository.GetAll()
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter))
                .Select(x => new CredGroupForViewDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    Notes = x.Notes,
                    SiteCode = x.SiteCode,
                    CardOffset = x.CardOffset,
                    Type = x.Type,
                    Technology = x.Technology,
                    Selected = allSelected != selected.Contains(x.Id)
                });
        }
    }
}
