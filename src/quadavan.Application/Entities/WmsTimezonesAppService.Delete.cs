/*
 * Exposes the time zone service's Delete call by handing the input to DeleteTimezoneAsync.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial class WmsTimezonesAppService
    {
        /// <summary>IWmsTimezonesAppService.Delete: the time zone delete of DeleteTimezoneAsync.</summary>
        public Task<ApiResponse> Delete(EntityDto input)
        {
            // The task is returned unawaited, so its result and faults reach the caller.
            return DeleteTimezoneAsync(input);
        }
    }
}
