/*
 * Carries a department id and the ids of the custom fields to assign to it.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignCustomFieldsDto
    {
        public int DepartmentId { get; set; }

        public List<int> CustomFields { get; set; }
    }
}
