/*
 * Data holder for a chat contact. Its Id comes from EntityDto<long>, and TenantId and
 * ProfilePictureId may be null.
 */
using System;
using Abp.Application.Services.Dto;

namespace quadavan.Chat.Dto
{
    /// <summary>
    /// A chat contact (UserToChatUserDtoMapper).
    /// </summary>
    public class ChatUserDto : EntityDto<long>
    {
        public int? TenantId { get; set; }

        public Guid? ProfilePictureId { get; set; }

        public string UserName { get; set; }
    }
}
