/*
 * View models layered on the automation DTOs. The automation row adds a nullable trigger type and
 * enable state. The trigger row adds selection, edit-state and calendar fields. The action row
 * adds a device name, selection and an email.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AutomationViewDto : AutomationDto
    {
        public TriggerType? TriggerType { get; set; }
        public bool? Enable { get; set; }
    }

    public class AutomationTriggerViewDto : AutomationTriggerDto
    {
        public bool Selected { get; set; }

        public bool IsNewEntry { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDeleted { get; set; }
        public string RepeatSpecificData { get; set; }
        public int WeekNumber { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
    }

    public class AutomationActionViewDto : AutomationActionDto
    {
        public string DeviceName { get; set; }
        public bool Selected { get; set; }

        public string Email { get; set; }
    }
}
