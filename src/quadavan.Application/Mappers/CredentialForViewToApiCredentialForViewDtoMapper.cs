using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Riok.Mapperly.Abstractions;
using Abp.Mapperly;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CredentialForViewToApiCredentialForViewDtoMapper : MapperBase<CredentialForViewDto, ApiCredentialForViewDto>
    {
        public override ApiCredentialForViewDto Map(CredentialForViewDto source)
        {
            return MapInternal(source);
        }

        public override void Map(CredentialForViewDto source, ApiCredentialForViewDto destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiCredentialForViewDto? MapInternal(global::quadavan.Entities.Dtos.CredentialForViewDto? source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.Entities.Dtos.ApiCredentialForViewDto();
            target.Id = source.Id;
            target.Name = source.Name;
            target.CardHolderId = source.CardHolderId;
            target.CardHolderLastName = source.CardHolderLastName;
            target.CardHolderFirstName = source.CardHolderFirstName;
            target.SiteCode = source.SiteCode;
            target.CardNo = source.CardNo;
            target.Technology = source.Technology;
            target.UserCredType = source.UserCredType;
            target.CredGroupName = source.CredGroupName;
            target.CredentialGroupId = source.CredentialGroupId;
            target.RawData = source.RawData;
            target.Status = source.Status;
            target.StartDate = source.StartDate;
            target.EndDate = source.EndDate;
            target.Selected = source.Selected;
            target.ExtraInfo = source.ExtraInfo;
            target.LastModified = source.LastModified;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(global::quadavan.Entities.Dtos.CredentialForViewDto source, global::quadavan.Entities.Dtos.ApiCredentialForViewDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.Name = source.Name;
            destination.CardHolderId = source.CardHolderId;
            destination.CardHolderLastName = source.CardHolderLastName;
            destination.CardHolderFirstName = source.CardHolderFirstName;
            destination.SiteCode = source.SiteCode;
            destination.CardNo = source.CardNo;
            destination.Technology = source.Technology;
            destination.UserCredType = source.UserCredType;
            destination.CredGroupName = source.CredGroupName;
            destination.CredentialGroupId = source.CredentialGroupId;
            destination.RawData = source.RawData;
            destination.Status = source.Status;
            destination.StartDate = source.StartDate;
            destination.EndDate = source.EndDate;
            destination.Selected = source.Selected;
            destination.ExtraInfo = source.ExtraInfo;
            destination.LastModified = source.LastModified;
        }
    }
}
