using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The filter and selection of the event category lists: the codes whose text holds the
    /// filter, the categories the operator selected in the list, and the operator's stored default
    /// of event codes left out of the lists (UserDefaultEventCat).
    /// </summary>
    public partial class WmsEventCatAppService
    {
        /// <summary>The kind of list a selection belongs to.</summary>
        private enum how
        {
            Event
        }

        /// <summary>
        /// The operator's default of event codes left out of the event lists: one CustomMap row per
        /// operator (PrimaryId), its Text the comma-separated codes.
        /// </summary>
        private static class UserDefaultEventCat
        {
            public const MappingType MapType = (MappingType)320;
        }

        /// <summary>
        /// The codes (as text) of the event categories whose code, custom text or default text
        /// holds the filter.
        /// </summary>
        private async Task<List<string>> FilterItems(GetAllWmsCommonsInput input)
        {
            var categories = await _eventCategoryRepository.GetAll()
                .Select(e => new { e.EventCode, e.CustomText })
                .ToListAsync();
            return categories
                .Where(e => MatchesFilter(e.EventCode, e.CustomText, input.Filter))
                .Select(e => ((int)e.EventCode).ToString())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The codes (as text) of the given rows that hold the filter; with filteredSelection
        /// "Selected" only among the rows the operator selected.
        /// </summary>
        private async Task<List<string>> FilterItemsFromAllItems(GetAllWmsCommonsInput input, IQueryable<EventCatDto> allItems, string filteredSelection)
        {
            var items = allItems.ToList().Where(e => MatchesFilter(e.EventCode, e.CustomText, input.Filter));
            if (filteredSelection == "Selected")
            {
                var selectedIds = await GetSelectedCategoryIds();
                items = items.Where(e => selectedIds.Contains(e.Id));
            }
            return items.Select(e => ((int)e.EventCode).ToString()).Distinct().ToList();
        }

        private bool MatchesFilter(EventCode eventCode, string customText, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }
            return ((int)eventCode).ToString().Contains(filter)
                || (!string.IsNullOrEmpty(customText) && customText.Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                || L($"E{(int)eventCode}").Contains(filter, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The ids of the event categories the operator selected in the list (all but the listed
        /// ones when the selection holds 0).
        /// </summary>
        private async Task<List<int>> GetSelectedCategoryIds()
        {
            var selection = await _listAppService.GetSelectedList();
            if (!selection.Contains(0))
            {
                return selection;
            }
            return await _eventCategoryRepository.GetAll().Select(e => e.Id)
                .Where(id => !selection.Contains(id))
                .ToListAsync();
        }

        /// <summary>
        /// The codes of the event categories the operator selected, comma-separated; with
        /// filteredItems only those codes.
        /// </summary>
        private async Task<string> GetSelected(string selectionPath, GetAllWmsCommonsInput input, string entityType, string defaultsType,
            bool? filterTrueFalse, bool allSelected, how listKind, List<string> filteredItems)
        {
            var selectedIds = await GetSelectedCategoryIds();
            var codes = await _eventCategoryRepository.GetAll()
                .Where(e => selectedIds.Contains(e.Id))
                .Select(e => (int)e.EventCode)
                .ToListAsync();
            var codeTexts = codes.Select(c => c.ToString()).Distinct();
            if (filteredItems != null && filteredItems.Count > 0)
            {
                codeTexts = codeTexts.Where(filteredItems.Contains);
            }
            return string.Join(",", codeTexts);
        }

        /// <summary>
        /// The operator's stored default of codes left out of the lists, comma-separated; for a
        /// selection by "$root.Id" the ids of the categories with those codes. Empty when the
        /// operator has none.
        /// </summary>
        private async Task<string> GetUnselected(string selectionPath, object[] selectionKeys, string selectionField, string parentField,
            string defaultsType, bool userDefaults, int userId, bool? filterTrueFalse, bool allSelected, how listKind, List<string> filteredItems)
        {
            if (!userDefaults)
            {
                return string.Empty;
            }

            var stored = await _customMapRepository.GetAll()
                .Where(x => x.MapType == UserDefaultEventCat.MapType && x.PrimaryId == userId)
                .Select(x => x.Text)
                .FirstOrDefaultAsync();
            if (string.IsNullOrEmpty(stored))
            {
                return string.Empty;
            }

            if (selectionPath != null && selectionPath.Contains("root.Id"))
            {
                var codes = ConvertResetList(stored);
                var ids = await _eventCategoryRepository.GetAll()
                    .Where(e => codes.Contains(e.EventCode))
                    .Select(e => e.Id)
                    .ToListAsync();
                return string.Join(",", ids);
            }
            return stored;
        }

        /// <summary>
        /// Stores the operator's default of codes left out of the lists.
        /// </summary>
        private async Task CreateOrUpdateUserDefaultEventCat(GetAllWmsCommonsInput input, string unselected)
        {
            var userId = (int)AbpSession.UserId.Value;
            var row = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == UserDefaultEventCat.MapType && x.PrimaryId == userId);
            if (row == null)
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    TenantId = AbpSession.TenantId,
                    MapType = UserDefaultEventCat.MapType,
                    PrimaryId = userId,
                    ItemId = 0,
                    Text = unselected
                });
            }
            else if (row.Text != unselected)
            {
                row.Text = unselected;
                await _customMapRepository.UpdateAsync(row);
            }
        }
    }
}
