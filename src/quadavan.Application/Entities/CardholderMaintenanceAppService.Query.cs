using System.Linq;
using System.Threading.Tasks;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Common;

namespace quadavan.Entities
{
    public partial class CardholderMaintenanceAppService
    {
        /// <summary>
        /// The card holders the inactivity-exemption lists start from: all of them, or those whose first name,
        /// last name or employee id holds the list's filter text.
        /// </summary>
        private Task<IQueryable<CardHolder>> PrepareDevicesQuery(ListCommonInput input)
        {
            var filter = input.Filter?.Trim();
            var query = _cardHolderRepository.GetAll()
                .WhereIf(!filter.IsNullOrEmpty(), x => x.FirstName.Contains(filter) || x.LastName.Contains(filter) || x.EmployeeId.Contains(filter));
            return Task.FromResult(query);
        }
    }
}
