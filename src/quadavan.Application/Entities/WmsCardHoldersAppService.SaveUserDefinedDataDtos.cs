/*
 * Synchronises a cardholder's user-defined data rows with an incoming DTO list. It reads the
 * stored rows as untracked copies and passes them, with the full incoming list, to the audit
 * comparison. Each stored row whose ItemId has no matching DTO Id is deleted. Each matched row is
 * updated and its DTO is taken out of the caller's list. Whatever DTOs remain are inserted as new
 * rows, with one modification event raised after the deletions and one after the inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.UI;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;



namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        private async Task SaveUserDefinedDataDtos(Entities.CardHolder cardholder,
                IList<UserDefinedDataDto> userDefinedDataDtos)
        {
            // The projected copies are not tracked by EF Core, so UpdateAsync has to attach them.
            var existingData = _customMapRepository
                .GetAll()
                .Where(map => map.PrimaryId == cardholder.Id && map.MapType == 0)
                .Select(map => new CustomMap()
                {
                    Id = map.Id,
                    ItemId = map.ItemId,
                    PrimaryId = map.PrimaryId,
                    MapType = map.MapType,
                    Text = map.Text,
                    Number = map.Number,
                    DateTime1 = map.DateTime1,
                    DateTime2 = map.DateTime2,
                    CreationTime = map.CreationTime,
                    TenantId = map.TenantId,
                    CreatorUserId = map.CreatorUserId,
                })
                .ToList();

            // This runs before the loop below removes matched DTOs, so the comparison sees the
            // complete incoming list.
            _cardHolderAuditHelper.CompareUserDefinedData("UserDefinedDataDtos", existingData, userDefinedDataDtos);

            bool isDataChanged = false;
            foreach (var item in existingData)
            {
                // A null list deletes every stored row. For example, stored ItemIds {1,2} and DTO
                // Ids {2,3} give: row 1 deleted, row 2 updated, DTO 3 inserted.
                if (userDefinedDataDtos == null || userDefinedDataDtos.FirstOrDefault(i => i.Id == item.ItemId) == null)
                {
                    await _customMapRepository.DeleteAsync(item.Id);
                    isDataChanged = true;
                }
                else
                {
                    // If two DTOs share an Id, only the first updates the row. The other stays in
                    // the list and is inserted later as a new row.
                    var existingDto = userDefinedDataDtos.FirstOrDefault(i => i.Id == item.ItemId);
                    if (existingDto != null)
                    {
                        //update
                        item.Text = existingDto.Text;
                        item.Number = existingDto.Number;
                        item.DateTime1 = existingDto.DateTime1;
                        item.DateTime2 = existingDto.DateTime2;

                        // TenantId, CreatorUserId and CreationTime are copied by the projection, so
                        // the stored values are kept when writing.
                        await _customMapRepository.UpdateAsync(item);
                        // This changes the caller's list, leaving only unmatched DTOs for the
                        // insert loop.
                        userDefinedDataDtos.Remove(existingDto);
                    }
                }
            }

            // Only deletions set the flag, so a call that only updates rows raises no event here.
            // Several deletions still give one event.
            if (isDataChanged)
            {
                await RaiseDbActionEventAsync(DeviceType.CardHolders, DbActionType.Modified, _cardholderId,L("Deleted")+" "+ CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s User Defined Data");
            }

            if (userDefinedDataDtos != null)
            {
                bool isChanged = false;
                foreach (var userdefinedDataDto in userDefinedDataDtos)
                {
                    // New rows take their tenant and creator from the current session and their
                    // creation time from local time.
                    await _customMapRepository.InsertAsync(new CustomMap
                    {
                        CreationTime = DateTime.Now,
                        PrimaryId = cardholder.Id,
                        ItemId = userdefinedDataDto.Id,
                        MapType = MappingType.CardHolder,
                        Text = userdefinedDataDto.Text,
                        Number = userdefinedDataDto.Number,
                        DateTime1 = userdefinedDataDto.DateTime1,
                        DateTime2 = userdefinedDataDto.DateTime2,
                        TenantId = AbpSession.TenantId,
                        CreatorUserId = AbpSession.UserId
                    });
                    isChanged = true;
                }
                // The flag is set only when at least one DTO was left to insert.
                if (isChanged)
                {
                    await RaiseDbActionEventAsync(DeviceType.CardHolders, DbActionType.Modified, _cardholderId,L("Added")+" "+ CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s User Defined Data");
                }
            }
        }
    }
}
