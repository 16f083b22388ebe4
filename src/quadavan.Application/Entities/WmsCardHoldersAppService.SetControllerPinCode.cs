using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Castle.Core.Internal;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
#if false // repeat of GetCardHolderForEdit in WmsCardHoldersAppService.Crud.cs (the copy built, the one IWmsCardHoldersAppService declares)
        public async Task<CardHolderForEditDto> GetCardHolderForEdit(int id)
        {
            var ch = await _cardHolderRepository.FirstOrDefaultAsync(id);
            if (ch != null)
            {
                // Check regional permission before returning the card holder
                await CheckAllowedRegionPermission(ch.RegionId);
                
                var output = new CardHolderForEditDto();
                output.CardHolderDto = ObjectMapper.Map<CardHolderEdit>(ch);

                var udds = _customMapRepository.GetAll();
                var query = udds.Where(map => map.PrimaryId == id && map.MapType == 0)
                                .Select(map => new UserDefinedDataDto
                                {
                                    Id = map.ItemId,
                                    Text = map.Text,
                                    Number = map.Number,
                                    DateTime1 = map.DateTime1,
                                    DateTime2 = map.DateTime2
                                });

                var cardholdet = output.CardHolderDto;
                cardholdet.UserDefinedDataDtos = await query.ToListAsync();
                cardholdet.Base64Image = await LoadBlobData(_blobDataRepository, ch.Id, BlobType.Photo);
                cardholdet.Notes = await LoadBlobData(_blobDataRepository, ch.Id, BlobType.Notes);
                cardholdet.WebPassword = ch.WebPassword;

                return output;
            }
            else
            {
                var objName = L("CardHolder");
                throw new UserFriendlyException(L("RecordNotFoundMessage", objName, id));
            }
        }
#endif

        /// <summary>
        /// This method stores the controller pin inside cusom map for the given credential
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task SetControllerPinCode(SetControllerPinCodeInput input)
        {
            int userId = (int)AbpSession.UserId!;
            var pinCode = string.IsNullOrEmpty(input.PinCode) ? null :
                CryptoPrivate.EncryptCredential(input.PinCode);
                                    
            // If both credential and controller is not specified, clear the controller pin assigned
            // for this user
            if (input.CredentialId is null && input.ControllerId == 0)
            {
                var ctrlCreds = await _userNumberRepository.GetAll()
                    .Select(un => new { un.CredentialId, un.ControllerId })
                    .Distinct()
                    .ToListAsync();

                foreach (var ctrlCred in ctrlCreds)
                {
                    await StoreControllerPinInCustomMap(userId, (int)ctrlCred.CredentialId,
                        ctrlCred.ControllerId, pinCode);
                }
            }
            // If no credential slot is selected by the caller, but a specific controller is specified
            // then store the pincode for all credentials in that controller for the given user
            else if (input.CredentialId is null)
            {
                var credentials = await GetCredentialsForController(input.ControllerId);
                if (credentials != null && credentials.Any())
                {
                    foreach (var credential in credentials)
                    {
                        await StoreControllerPinInCustomMap(userId, credential, input.ControllerId, pinCode);
                    }
                }
            }
            // If a credential is specified but no controller, store the pincode for all
            // controllers accessible by that credential
            else if (input.ControllerId == 0)
            {
                var controllers = await _credAppService.GetAccessControllers((int)input.CredentialId);
                if (controllers != null && controllers.Any())
                {
                    foreach (var ctrl in controllers)
                    {
                        await StoreControllerPinInCustomMap(userId, (int)input.CredentialId, ctrl, pinCode);
                    }
                }
            }
            // store the pincode for the specific controller and credential combination
            else
            {
                await StoreControllerPinInCustomMap(userId, (int)input.CredentialId, input.ControllerId, pinCode);
            }
        }

    }
}
