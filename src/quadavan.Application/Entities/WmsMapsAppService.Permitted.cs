using System.Threading.Tasks;

namespace quadavan.Entities
{
    public partial class WmsMapsAppService
    {
        /// <summary>
        /// Keeps the listing user and the caller's select-all state for the selection calls that
        /// follow a listing (the list base reads _userId and _allSelected).
        /// </summary>
        private Task PreparePermittedList(bool allSelected, int userId)
        {
            _userId = userId;
            _tenantId = AbpSession.TenantId;
            _allSelected = allSelected;
            return Task.CompletedTask;
        }
    }
}
