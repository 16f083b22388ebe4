/*
 * Automation edit payload. Its constructor clears ReadOnly after AutomationDto's constructor sets
 * Type.
 */
namespace quadavan.Entities.Dtos
{
    public class CreateOrEditAutomationDto : AutomationDto
    {
        public CreateOrEditAutomationDto()
        {
            ReadOnly = false;
        }
        public int CopyEntityId { get; set; }
    }
}
