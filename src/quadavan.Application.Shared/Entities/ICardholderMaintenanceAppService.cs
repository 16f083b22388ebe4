/*
 * Declares cardholder maintenance operations on the shared controller-device contract.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface ICardholderMaintenanceAppService : ICommonDeviceAppService, IDeleteDeviceAppService, IApplicationService
    {
        /// <summary>
        /// View and edit are keyed by an integer system subtype rather than by a record id or
        /// device address.
        /// </summary>
        Task<CardholderMaintenanceForViewDto> GetCardholderMaintenanceForView(int systemSubtype);

        Task<CreateOrEditCardholderMaintenanceDto> GetCardholderMaintenanceForEdit(int systemSubtype);


        Task<int> CreateOrEdit(CreateOrEditCardholderMaintenanceDto input);
    }
}
