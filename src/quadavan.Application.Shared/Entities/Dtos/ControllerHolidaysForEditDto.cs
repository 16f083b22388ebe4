/*
 * Extends ControllerDevicesForEditDto with a nullable address and the database action to apply.
 */
using System;

namespace quadavan.Entities.Dtos
{
    public class ControllerHolidaysForEditDto : ControllerDevicesForEditDto
    {
        
        public Nullable<int> Address { get; set; }

        public ServiceCore.Shared.DbActionType DbActionType { get; set; }
    }
}
