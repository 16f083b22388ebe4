/*
 * Carries only a filter string and, unlike GetAllCommonsInput, no paging or sorting.
 */
namespace quadavan.Entities.Dtos
{
    public class GetAllCommonsForExcelInput
    {
        public string Filter { get; set; }
    }
}
