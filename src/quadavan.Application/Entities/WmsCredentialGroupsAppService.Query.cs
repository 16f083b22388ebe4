using System.Linq;
using System.Threading.Tasks;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCredentialGroupsAppService
    {
        /// <summary>
        /// The credential group list: groups whose name or notes hold the filter, PIN-only groups only when
        /// asked for (GetAllIncludePinOnly), each marked selected by the user's list selection (in select-all
        /// mode the ids held are the ones taken out).
        /// </summary>
        private async Task<IQueryable<CredGroupForViewDto>> GetAllQuery(GetAllWmsCommonsInput input, bool includePinOnly)
        {
            var selected = await _listAppService.GetSelectedList();
            var allSelected = selected.Contains(0);

            return _credGroupRepository.GetAll()
                .WhereIf(!includePinOnly, x => x.Type != ControllerCredentialType.PinOnly)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter) || x.Notes.Contains(input.Filter))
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
