using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
#if false // repeat of GetCardHolderForView in WmsCardHoldersAppService.Crud.cs (the copy built)
        public async Task<CardHolderForViewDto> GetCardHolderForView(int id)
        {
            var output = await (
                from user in _cardHolderRepository.GetAll()
                join dept in _departmentRepository.GetAll() on user.DepartmentId equals dept.Id
                where user.Id == id
                select new CardHolderForViewDto
                {
                    Id = user.Id,
                    EmployeeId = user.EmployeeId,
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    Email = user.Email,
                    DepartmentId = user.DepartmentId,
                    DepartmentName = dept.Name,
                    PersonType = user.PersonType,
                    UAGId = user.UAGId,
                    RegionId = user.RegionId,
                    WebPassword = user.WebPassword
                })
                .FirstOrDefaultAsync();

            if (output != null)
            {
                // Load Base64Image
                output.Base64Image = await LoadBlobData(
                    _blobDataRepository,
                    output.Id, BlobType.Card_Image);
                // Load Notes
                output.Notes = await LoadBlobData(
                    _blobDataRepository,
                    output.Id, BlobType.Card_Note);
            }
            return output;
        }
#endif

        // Reader
        public async Task<int> GetControllerAccessGroupCount(int cardholderId)
        {
            int count = 0;

            // Get the card holder
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(cardholderId);

            if (cardholder != null)
            {
                var mapType = cardholder.UAGLinked.GetValueOrDefault() ? MELLALIOMapType.UAG : MELLALIOMapType.Cardholder;
                var primaryId = cardholder.UAGLinked.GetValueOrDefault() ? cardholder.UAGId.Value : cardholder.Id;

                count = await (from mellalio in _mellalioRepository.GetAll()
                               join cagmap in _mellalioMapRepository.GetAll() on mellalio.Id equals cagmap.MELLALIOId
                               where cagmap.PrimaryId == primaryId
                                     && cagmap.MapType == mapType
                               select mellalio)
                               .CountAsync();
            }

            return count;
        }

        // Reader
        public async Task<string> GetControllerAccessGroupNames(int cardholderId, quadavanDbContext db)
        {
            var q = await (from cagm in db.RegionMaps
                           join mellalio in db.Regions on cagm.RegionId equals mellalio.Id
                           where cagm.MapType == RegionMapType.Cardholder && cagm.PrimaryId == cardholderId
                                 && !mellalio.Internal
                           orderby mellalio.Name
                           select mellalio.Name).ToListAsync();

            return string.Join(", ", q);
        }
    }
}
