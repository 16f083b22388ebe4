namespace quadavan.Entities.Dtos
{
    public class CreateOrEditAutomationActionDto : AutomationActionDto
    {
        /// <summary>The recipient of a SendEmail action (stored as a RecipientEmail parameter).</summary>
        public string Email { get; set; }
    }
}
