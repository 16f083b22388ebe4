/*
 * Synchronises a cardholder's user-defined data with a submitted list. Stored custom-map rows of
 * the user-defined-data type for the cardholder are loaded, audited against the incoming list, and
 * then updated, deleted or inserted. A stored row matches a DTO when the row's ItemId equals the
 * DTO's Id. Each matched DTO is removed from the caller's list as it is applied, so the list is
 * changed in place and what remains is inserted as new rows. At most one event is raised for
 * deletions and one for additions; updates alone raise none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Dependency;

using quadavan.Entities.Dtos;
using quadavan.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using quadavan.Dto;
using quadavan.ServiceCore.Shared;
using Abp.Application.Features;
using Abp.Runtime.Session;
using Abp.UI;
using quadavan.Configuration;
using Abp.Authorization.Users;
using Abp.Timing;
using Abp.Linq.Extensions;
using quadavan.Core;
using quadavan.ServiceCore;
using Abp.Extensions;
using Abp.Collections.Extensions;
using Abp.AutoMapper;
using Abp.Application.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore.Internal;
using Abp.BackgroundJobs;
using Abp.Configuration;
using quadavan.Auditing;
using System.Text.Json;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Http;
using NUglify.JavaScript.Syntax;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        private async Task SaveOrUpdateUserDefinedData(CardHolder cardholder, IList<UserDefinedDataDto> userDefinedDataDtos)
        {
            // Materialises the stored rows with ToList before the loop, so the deletes and updates
            // below do not alter the sequence being enumerated.
            var dbItems = _customMapRepository.GetAll().Where(map => map.PrimaryId == cardholder.Id && map.MapType == ServiceCore.Shared.MappingType.UserDefinedData).Select(map => new CustomMap
            {
                Id = map.Id,
                ItemId = map.ItemId,
                CreationTime = map.CreationTime,
                TenantId = map.TenantId,
                CreatorUserId = map.CreatorUserId,
                PrimaryId = map.PrimaryId,
                MapType = map.MapType,
                Text = map.Text,
                Number = map.Number,
                DateTime1 = map.DateTime1,
                DateTime2 = map.DateTime2,
            }).ToList();
            // The audit runs before any change, so it sees the stored values and the full incoming
            // list, before matched DTOs are removed from it.
            _cardHolderAuditHelper.CompareUserDefinedData("UserDefinedDataDtos", dbItems, userDefinedDataDtos);



            var deleted = false;
            foreach (var item in dbItems)
            {
                // A null list deletes every stored row. Example: stored ItemIds {1, 2} and
                // incoming Ids {2, 3} delete row 1, update row 2 and insert 3.
                if (userDefinedDataDtos == null || userDefinedDataDtos.FirstOrDefault(f => f.Id == item.ItemId) == null)
                {
                    await _customMapRepository.DeleteAsync(item.Id);
                    deleted = true;
                    continue;
                }
                var userdefined = userDefinedDataDtos.FirstOrDefault(f => f.Id == item.ItemId);
                if (userdefined != null)
                {
                    item.Text = userdefined.Text;
                    item.Number = userdefined.Number;
                    item.DateTime1 = userdefined.DateTime1;
                    item.DateTime2 = userdefined.DateTime2;
                    await _customMapRepository.UpdateAsync(item);
                    // Only the first DTO with a given Id is removed. A second DTO with the same Id
                    // stays in the list and is inserted as another row.
                    userDefinedDataDtos.Remove(userdefined);
                }
            }

            if (deleted)
            {
                // One event covers all deletions, however many rows were removed.
                await RaiseDbActionEventAsync(DeviceType.CardholderSdkApi, DbActionType.Modified, _cardholderId, L("Deleted") + " " + CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s User Defined Data");
            }

            if (userDefinedDataDtos != null)
            {
                var added = false;
                foreach (var userDefinedDataDto in userDefinedDataDtos)
                {

                    // Each DTO left after matching becomes a new row. CreationTime uses local
                    // time, and tenant and creator come from the current session.
                    await _customMapRepository.InsertAsync(new CustomMap
                    {
                        CreationTime = DateTime.Now,
                        PrimaryId = cardholder.Id,
                        ItemId = userDefinedDataDto.Id,
                        MapType = ServiceCore.Shared.MappingType.UserDefinedData,
                        Text = userDefinedDataDto.Text,
                        Number = userDefinedDataDto.Number,
                        DateTime1 = userDefinedDataDto.DateTime1,
                        DateTime2 = userDefinedDataDto.DateTime2,
                        TenantId = AbpSession.TenantId,
                        CreatorUserId = AbpSession.UserId

                    });
                    added = true;
                }

                // No event is raised when every DTO matched an existing row.
                if (added)
                {
                    await RaiseDbActionEventAsync(DeviceType.CardholderSdkApi, DbActionType.Modified, _cardholderId, L("Added") + " " + CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s User Defined Data");
                }
            }
        }


    }
}
