namespace quadavan.Entities.Dtos
{
    public class CreateOrEditAutomationActionDto : AutomationActionDto
    {
    }
}
