namespace quadavan.Entities.Dtos
{
    public class AutomationViewDto : AutomationDto
    {
    }

    public class AutomationTriggerViewDto : AutomationTriggerDto
    {
        public bool Selected { get; set; }
    }

    public class AutomationActionViewDto : AutomationActionDto
    {
        public string DeviceName { get; set; }
        public bool Selected { get; set; }

        public string Email { get; set; }
    }
}
