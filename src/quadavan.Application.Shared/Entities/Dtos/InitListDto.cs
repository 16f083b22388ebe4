using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public partial class InitListDto
    {
        // RecordId has different meaning in different cases
        // HsuId or SiteCodeAddress or CardholderId
        public int RecordId { get; set; }

        /// <summary>
        /// "cardholderId:uagId" for the access group lists of a card holder (the UAG part optional).
        /// </summary>
        public string RecordIds { get; set; }

        /// <summary>
        /// DeviceType is non-nullable, so an omitted value arrives as the enum's 0 value.
        /// </summary>
        public DeviceType DeviceType { get; set; }
    }
}
