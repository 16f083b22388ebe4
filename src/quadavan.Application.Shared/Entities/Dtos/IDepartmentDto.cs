/*
 * Contract for a department DTO holding a name and notes.
 */
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public interface IDepartmentDto 
    {
        public string Name { get; set; }

        public string Notes { get; set; }
    }
}
