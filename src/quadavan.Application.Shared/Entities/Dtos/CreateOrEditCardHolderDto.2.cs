/*
 * Wraps a CardHolderEdit together with a CopyEntityId integer.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditCardHolderDto
    {
        public int CopyEntityId { get; set; }
        public CardHolderEdit CardHolderDto { get; set; }
    }
}
