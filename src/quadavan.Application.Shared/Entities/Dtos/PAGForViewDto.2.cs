/*
 * Read-side PAG row; each nullable group number from IPAGDto sits next to a separate name
 * property, so nothing here keeps a number and its name in step.
 */
using Abp.Application.Services.Dto;
using quadavan.Entities;

namespace quadavan.Entities.Dtos
{
    public class PAGForViewDto : EntityDto, IPAGDto
    {
        public string Name { get; set; }
        public int PanelId { get; set; }

        public int? DoorGroupNo { get; set; }
        public string DoorGroupName { get; set; }
        public int? AlarmGroupNo { get; set; }
        public string AlarmGroupName { get; set; }
        public int? FloorGroupNo { get; set; }
        public string FloorGroupName { get; set; }
    }
}
