using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.Auditing;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace quadavan.Entities
{
    /// <summary>How often an expiry notification repeats (RepetitionInterval) and how many times (RepetitionIndex).</summary>
    public class RepetitionInfo
    {
        public int RepetitionInterval { get; set; }

        public int RepetitionIndex { get; set; }
    }

    public enum ScheduledRepetitionInterval
    {
        Daily = 1
    }

    /// <summary>
    /// The steps UpdateCardholderForEdit and CreateCardholder (WmsCardHoldersAppService.ListExportAndSave.cs) take on this data model:
    /// the card holder's UAG and its panel users, keywords, notes, custom values, company contact, photo
    /// and avatar.
    /// </summary>
    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// Puts the card holder's users on the panels of the UAG: deletes them from the controllers the UAG doesn't
        /// reach and sends them (with a user number) to the controllers the card holder reaches now.
        /// </summary>
        private async Task AddSpecificCardholderToPAUserGroup(int cardholderId, int uagId)
        {
            _userDeletePacket = new List<UserPacket>();
            await AddUserDeletePacketsForUag(uagId, cardholderId);

            var configs = _userDeletePacket.Where(user => user.UserNo > 0)
                .Select(user => BuildUserConfig(user, ConfigCommand.DeleteUser)).ToList();
            configs.AddRange((await GetUserPacketsForCardholder(cardholderId).Where(user => user.UserNo > 0).ToListAsync())
                .Select(user => BuildUserConfig(user, ConfigCommand.AddUser)));
            _userDeletePacket = new List<UserPacket>();

            if (configs.Count > 0)
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(configs);
            }
        }

        /// <summary>The UAG the card holder being created goes into (no row to link yet).</summary>
        private Task AddCardholderToPAUserGroupAsync(int? uagId)
        {
            _uagId = uagId;
            return Task.CompletedTask;
        }

        /// <summary>Gives each idle user of the card holder that has none a user number on its controller.</summary>
        private async Task CheckUserExistInCardholderPacket(int cardholderId)
        {
            var userPackets = await GetUserPacketsForCardholder(cardholderId).ToListAsync();
            foreach (var user in userPackets)
            {
                if ((user.UserNo == 0 || user.UserNo == null) && user.Status == CredentialStatus.Idle)
                {
                    user.UserNo = await GetNextAvailableUserNumber(_userNumberRepository, user);
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
            }
        }

        /// <summary>Sends the card holder's users with the new start date to the controllers they are on.</summary>
        private async Task SendActivateChangedToAssociatedUg(int cardholderId, DateTime? activationDate)
        {
            var configs = (await GetUserPacketsForCardholder(cardholderId).Where(user => user.UserNo > 0).ToListAsync())
                .Select(user =>
                {
                    user.StartDate = activationDate;
                    return BuildUserConfig(user, ConfigCommand.AddUser);
                }).ToList();

            if (configs.Count > 0)
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(configs);
            }
        }

        private static SendConfigMsg BuildUserConfig(UserPacket user, ConfigCommand command)
        {
            return new SendConfigMsg { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.TimeSchedule, user.ControllerId, user.UserNo!.Value), ConfigCommand = command, ConfigData = JsonSerializer.Serialize(user) };
        }

        private async Task UpdateKeyword(int cardholderId, IEnumerable<string> keywords)
        {
            var joined = string.Join(", ", keywords);
            await Context.CardHolders.Where(x => x.Id == cardholderId).ExecuteUpdateAsync(x => x.SetProperty(p => p.Keywords, joined));
        }

        /// <summary>The notes are the card holder's note blob, base64 as CardHolderEdit.Notes carries them.</summary>
        private Task UpdateNote(int cardholderId, string notes)
        {
            return AddOrUpdateNotes(new BlobDto { Id = cardholderId, Base64Data = notes });
        }

        private async Task UpdateUserDefinedField(CustomDataType itemType, int cardholderId, IList<UserDefinedDataDto> userDefinedDataDtos)
        {
            if (userDefinedDataDtos == null)
            {
                return;
            }

            await UpdateCustomData(await _cardHolderRepository.GetAsync(cardholderId), userDefinedDataDtos);
        }

        private async Task AddCustomData(CustomDataType itemType, int cardholderId, IList<UserDefinedDataDto> userDefinedDataDtos)
        {
            foreach (var customFieldDto in userDefinedDataDtos)
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    CreationTime = DateTime.Now,
                    PrimaryId = cardholderId,
                    ItemId = customFieldDto.Id,
                    MapType = MappingType.Cardholder,
                    Text = customFieldDto.Text,
                    Number = customFieldDto.Number,
                    DateTime1 = customFieldDto.DateTime1,
                    DateTime2 = customFieldDto.DateTime2,
                    TenantId = AbpSession.TenantId,
                    CreatorUserId = AbpSession.UserId
                });
            }
        }

        /// <summary>Blob custom field values are stored like the other custom values, the content as base64 text.</summary>
        private async Task AddCustomBlob(int cardholderId, IList<BlobDto> customBlobFields)
        {
            foreach (var blob in customBlobFields)
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    CreationTime = DateTime.Now,
                    PrimaryId = cardholderId,
                    ItemId = blob.Id,
                    MapType = MappingType.Cardholder,
                    Text = blob.Base64Data,
                    TenantId = AbpSession.TenantId,
                    CreatorUserId = AbpSession.UserId
                });
            }
        }

        /// <summary>
        /// The company's contact: the one another card holder of the company already has, else the card holder
        /// itself (its name and e-mail).
        /// </summary>
        private async Task<string> CreateNewCompanyContact(int cardholderId, string companyName, CardHolder cardholder, bool isNew)
        {
            var existingContact = await _cardHolderRepository.GetAll()
                .Where(x => x.Id != cardholderId && x.CompanyName == companyName && x.CompanyContact != null)
                .Select(x => x.CompanyContact)
                .FirstOrDefaultAsync();

            return existingContact ?? (string.IsNullOrEmpty(cardholder.Email)
                ? CardHolderAuditHelper.BuildCardholderName(cardholder)
                : $"{CardHolderAuditHelper.BuildCardholderName(cardholder)} <{cardholder.Email}>");
        }

        /// <summary>Ties the card holder to the company by name.</summary>
        private async Task UpdateClippingRule(int cardholderId, string companyName)
        {
            await Context.CardHolders.Where(x => x.Id == cardholderId).ExecuteUpdateAsync(x => x.SetProperty(p => p.CompanyName, companyName));
        }

        private async Task UpdateCompanyContactId(int cardholderId, string companyContact)
        {
            await Context.CardHolders.Where(x => x.Id == cardholderId).ExecuteUpdateAsync(x => x.SetProperty(p => p.CompanyContact, companyContact));
        }

        /// <summary>
        /// The card holder's expiry notifications: nothing in the source schedules or handles them, so the call
        /// does nothing.
        /// </summary>
        private Task SendExpiredNotificationEvent(int cardholderId, DateTime expireDate, RepetitionInfo repetitionInfo, int hour) => Task.CompletedTask;

        /// <summary>Stores the picture as the card holder's photo blob and records the photo's id and time on the card holder.</summary>
        private void CardHolderPhotoIdAssign(CardHolder cardholder, CustomDataType dataType, CardHolderAvatarDtoBase64String avatar)
        {
            var blobData = _blobDataRepository.FirstOrDefault(x => x.RefId == cardholder.Id && x.BlobType == BlobType.Photo)
                           ?? new BlobData { RefId = cardholder.Id, BlobType = BlobType.Photo, TenantId = cardholder.TenantId };
            blobData.Content = GetBase64Bytes(cardholder.Id, avatar.Picture, BlobType.Photo);
            cardholder.PhotoId = _blobDataRepository.InsertOrUpdateAndGetId(blobData);
            cardholder.PhotoTimestamp = Clock.Now;
        }

        /// <summary>
        /// Draws the card holder's avatar (a square of one colour, picked from the card holder id and salutation) as a
        /// PNG file in the temp folder and gives its path.
        /// </summary>
        private Task<string> GenerateAvatarImg(int cardholderId, string salutation, bool overwrite)
        {
            var path = Path.Combine(Path.GetTempPath(), $"cardholder-avatar-{cardholderId}.png");
            if (File.Exists(path) && !overwrite)
            {
                return Task.FromResult(path);
            }

            var hash = (uint)HashCode.Combine(cardholderId, salutation ?? string.Empty);
            using (var image = new Image<Rgb24>(128, 128, new Rgb24((byte)(hash >> 16), (byte)(hash >> 8), (byte)hash)))
            {
                image.SaveAsPng(path);
            }

            return Task.FromResult(path);
        }
    }
}
