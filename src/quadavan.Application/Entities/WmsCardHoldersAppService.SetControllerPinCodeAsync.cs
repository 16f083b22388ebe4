using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
#if false // repeat of GetCardHolderForEdit in WmsCardHoldersAppService.Crud.cs (the copy built)
        public async Task<CardHolderForEditDto> GetCardHolderForEdit(EntityDto input)
        {
            var cardHolder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardHolder != null)
            {
                await CheckAllowedRegionPermission(cardHolder.RegionId);

                var cardHolderEditDto = new CardHolderForEditDto();
                cardHolderEditDto.CardHolderDto = ObjectMapper.Map<CardHolderEdit>(cardHolder);

                var customMaps = await _customMapRepository.GetAll()
                    .Where(map => map.PrimaryId == input.Id && (int)map.MapType == (int)MapType.UserDefinedData)
                    .Select(map => new UserDefinedDataDto
                    {
                        Id = map.ItemId,
                        Text = map.Text,
                        Number = map.Number,
                        DateTime1 = map.DateTime1,
                        DateTime2 = map.DateTime2
                    })
                    .ToListAsync();
                cardHolderEditDto.CardHolderDto.UserDefinedDataDtos = customMaps;
                if (!cardHolderEditDto.CardHolderDto.UserDefinedDataDtos.IsNullOrEmpty())
                {
                    foreach (var udf in cardHolderEditDto.CardHolderDto.UserDefinedDataDtos)
                    {
                        if (udf.DateTime1.HasValue)
                            udf.DateTime1 = CommonHelper.ApplyUtcDateTimeKind(udf.DateTime1.Value);
                        if (udf.DateTime2.HasValue)
                            udf.DateTime2 = CommonHelper.ApplyUtcDateTimeKind(udf.DateTime2.Value);
                    }
                }
                cardHolderEditDto.CardHolderDto.Base64Image = await LoadBlobData(_blobDataRepository, cardHolder.Id, BlobType.PhotoImage);
                cardHolderEditDto.CardHolderDto.Notes = await LoadBlobData(_blobDataRepository, cardHolder.Id, BlobType.Notes);
                cardHolderEditDto.CardHolderDto.WebPassword = cardHolder.WebPassword;
                return cardHolderEditDto;
            }
            else
            {
                var recordName = L("CardHolder");
                throw new UserFriendlyException((int)ExceptionCodeEnum.RecordNotFound, L("RecordNotFoundMessage", recordName, input.Id));
            }
        }
#endif

        public async Task SetControllerPinCodeAsync(SetControllerPinCodeInput input)
        {
            var userId = (int)AbpSession.UserId.Value;
            var pinCode = string.IsNullOrEmpty(input.PinCode)
                ? null : CryptoPrivate.EncryptCredential(input.PinCode);

            if (!input.CredentialId.HasValue && input.ControllerId == 0)
            {
                var cardNumbers = await _userNumberRepository.GetAll()
                    .Select(un => new { un.CredentialId, un.ControllerId })
                    .Distinct().ToListAsync();
                foreach (var cardNumber in cardNumbers)
                {
                    await StoreControllerPinInCustomMap(userId, (int)cardNumber.CredentialId, cardNumber.ControllerId, pinCode);
                }
            }
            else if (!input.CredentialId.HasValue)
            {
                var credentialIds = await GetCredentialsForController(input.ControllerId);
                if (credentialIds != null && credentialIds.Any())
                {
                    foreach (var id in credentialIds)
                    {
                        await StoreControllerPinInCustomMap(userId, id, input.ControllerId, pinCode);
                    }
                }
            }
            else
            {
                if (input.ControllerId == 0)
                {
                    var controllers = await _credAppService.GetAccessControllers(input.CredentialId.Value);
                    if (controllers != null && controllers.Any())
                    {
                        foreach (var controller in controllers)
                        {
                            await StoreControllerPinInCustomMap(userId, input.CredentialId.Value, controller, pinCode);
                        }
                    }
                }

                else
                {
                    await StoreControllerPinInCustomMap(userId, input.CredentialId.Value, input.ControllerId, pinCode);
                }
            }
        }
    }
}
