/*
 * Adds an optional Address and a DbActionType to the inherited ControllerDevicesForEditDto fields.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{ 
    public class ControllerHolidaysForEditDto : ControllerDevicesForEditDto
    {
        public int? Address { get; set; }
        public DbActionType DbActionType { get; set; }
    }
    
}
