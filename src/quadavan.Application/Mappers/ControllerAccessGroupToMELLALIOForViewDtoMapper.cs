/*
 * Produces a MELLALIOForViewDto from a ControllerAccessGroup and lifts two values from the related
 * Controller device into flat fields. The public overloads either create a new DTO or fill an
 * existing one through Mapperly partial methods.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ControllerAccessGroupToMELLALIOForViewDtoMapper : MapperBase<ControllerAccessGroup, MELLALIOForViewDto>
    {
        public override MELLALIOForViewDto Map(ControllerAccessGroup source)
        {
            return MapInternal(source);
        }

        public override void Map(ControllerAccessGroup source, MELLALIOForViewDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Controller.Name becomes ControllerName and Controller.Model becomes ControllerModel. A
        /// group whose controller has model X ends up with ControllerModel X. The remaining
        /// properties pair by name.
        /// </summary>
        [MapProperty(new[] { nameof(ControllerAccessGroup.Controller), nameof(Device.Name) }, nameof(MELLALIOForViewDto.ControllerName))]
        [MapProperty(new[] { nameof(ControllerAccessGroup.Controller), nameof(Device.Model) }, nameof(MELLALIOForViewDto.ControllerModel))]
        private partial MELLALIOForViewDto MapInternal(ControllerAccessGroup source);

        /// <summary>
        /// The update overload needs its own copies of both attributes, because Mapperly takes
        /// configuration from each method separately.
        /// </summary>
        [MapProperty(new[] { nameof(ControllerAccessGroup.Controller), nameof(Device.Name) }, nameof(MELLALIOForViewDto.ControllerName))]
        [MapProperty(new[] { nameof(ControllerAccessGroup.Controller), nameof(Device.Model) }, nameof(MELLALIOForViewDto.ControllerModel))]
        private partial void MapInternal(ControllerAccessGroup source, MELLALIOForViewDto destination);
    }
}
