/*
 * Narrows GetAllWmsCommonsInput to the events of one operator key.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetOperatorEventsInput : GetAllWmsCommonsInput
    {
        public int OperatorId { get; set; }

    }
}
