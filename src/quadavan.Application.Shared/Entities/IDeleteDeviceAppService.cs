/*
 * Declares the single Delete-by-EntityDto member inherited by ICommonDeviceAppService and the
 * device group and relay contracts.
 */
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IDeleteDeviceAppService
    {
        Task Delete(EntityDto input);
    }
}
