/*
 * Wraps a region's editable fields, as CreateOrEditRegionDto, in an edit result.
 */
namespace quadavan.Entities.Dtos
{
    public class GetRegionForEditDto
    {
        public CreateOrEditRegionDto Region { get; set; }
    }
}
