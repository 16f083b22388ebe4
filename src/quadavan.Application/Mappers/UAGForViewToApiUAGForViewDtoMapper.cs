using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Riok.Mapperly.Abstractions;
using Abp.Mapperly;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UAGForViewToApiUAGForViewDtoMapper : MapperBase<UAGForViewDto, ApiUAGForViewDto>
    {
        public override ApiUAGForViewDto Map(UAGForViewDto source)
        {
            return MapInternal(source);
        }

        public override void Map(UAGForViewDto source, ApiUAGForViewDto destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiMELLALIOForViewDto MapMellalio(MELLALIOForViewDto source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.Entities.Dtos.ApiMELLALIOForViewDto();
            target.Name = source.Name;
            target.ControllerId = source.ControllerId;
            target.ControllerName = source.ControllerName;
            target.DoorGroupNo = source.DoorGroupNo;
            target.DoorGroupName = source.DoorGroupName;
            target.AlarmGroupNo = source.AlarmGroupNo;
            target.AlarmGroupName = source.AlarmGroupName;
            target.FloorGroupNo = source.FloorGroupNo;
            target.FloorGroupName = source.FloorGroupName;
            target.SiteName = source.SiteName;
            target.Selected = source.Selected;
            target.MELLALIOUniqueKey = source.MELLALIOUniqueKey;
            target.Id = source.Id;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiUAGForViewDto? MapInternal(global::quadavan.Entities.Dtos.UAGForViewDto? source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.Entities.Dtos.ApiUAGForViewDto();
            target.Name = source.Name;
            target.Description = source.Description;
            if (source.AssignedCAGs != null)
            {
                target.AssignedCAGs = MapToListOfApiMELLALIOForViewDto(source.AssignedCAGs);
            }
            else
            {
                target.AssignedCAGs = null;
            }

            target.Selected = source.Selected;
            target.Id = source.Id;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(global::quadavan.Entities.Dtos.UAGForViewDto source, global::quadavan.Entities.Dtos.ApiUAGForViewDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Name = source.Name;
            destination.Description = source.Description;
            if (source.AssignedCAGs != null)
            {
                destination.AssignedCAGs = MapToListOfApiMELLALIOForViewDto(source.AssignedCAGs);
            }
            else
            {
                destination.AssignedCAGs = null;
            }

            destination.Selected = source.Selected;
            destination.Id = source.Id;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private List<ApiMELLALIOForViewDto> MapToListOfApiMELLALIOForViewDto(ICollection<MELLALIOForViewDto> source)
        {
            var list = new List<ApiMELLALIOForViewDto>(source.Count);
            foreach (var item in source)
            {
                list.Add(MapMellalio(item));
            }

            return list;
        }
    }
}
