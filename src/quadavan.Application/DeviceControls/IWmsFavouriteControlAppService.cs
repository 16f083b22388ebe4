/*
 * Declares the application service for favourite device controls: viewing one by id, creating or
 * editing one, and running Execute, which takes no arguments.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.Entities.Dtos;

namespace quadavan.DeviceControls
{
    public interface IWmsFavouriteControlAppService : IApplicationService
    {
        Task<FavouriteForViewDto> GetControlFavouriteForView(int id);

        Task<int> CreateOrEdit(CreateOrEditFavouriteDto input);

        Task Execute();
    }
}
