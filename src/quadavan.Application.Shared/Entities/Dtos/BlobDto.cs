using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Same shape as PhotoDto, but Base64Data has no Required check.
    /// </summary>
    public class BlobDto : EntityDto
    {
        ///<summary>
        /// base64 encoded binary data.
        ///</summary>
        public string Base64Data { get; set; }
    }
}
